// Stand-in for the Unity engine's UI text (UnityEngine.UI.Text): keeps its text and settings and
// draws nothing. Its preferred size is a plain estimate: each character is half the font size
// wide, each line is fontSize * lineSpacing high.
namespace UnityEngine.UI
{
	public class Text : Graphic
	{
		string m_Text = "";

		public Font font;
		public int fontSize = 14;
		public TextAnchor alignment = TextAnchor.UpperLeft;
		public float lineSpacing = 1f;

		public virtual string text {
			get { return m_Text; }
			set { m_Text = value ?? ""; }
		}

		public virtual float preferredWidth {
			get {
				int longest = 0;
				foreach (string line in m_Text.Split('\n')) {
					if (line.Length > longest) {
						longest = line.Length;
					}
				}
				return longest * fontSize * 0.5f;
			}
		}

		public virtual float preferredHeight {
			get { return m_Text.Split('\n').Length * fontSize * lineSpacing; }
		}
	}
}
