// Stand-in for the Unity engine's UI images (UnityEngine.UI.Image, RawImage): they keep their
// sprite or texture and settings and draw nothing. An Image's preferred (native) size is its
// sprite's rect size.
namespace UnityEngine.UI
{
	public class Image : Graphic
	{
		public enum Type
		{
			Simple = 0,
			Sliced = 1,
			Tiled = 2,
			Filled = 3
		}

		public Sprite sprite;
		public Type type = Type.Simple;

		public virtual float preferredWidth {
			get { return sprite == null ? 0 : sprite.rect.width; }
		}

		public virtual float preferredHeight {
			get { return sprite == null ? 0 : sprite.rect.height; }
		}
	}

	public class RawImage : Graphic
	{
		public Texture texture;
	}
}
