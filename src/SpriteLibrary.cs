using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class SpriteLibrary : MonoBehaviour {

	/// <summary>
	/// SpriteLibrary allows us to use SetSprite by name. When the library is registered with a folder name,
	/// it can load more sprites on demand from the same folder name.
	/// 
	/// Usage:
	/// 
	/// 1. Create a SpriteLibrary component on an object, e.g. EmojiSprites and set the Folder property 
	///    e.g. "Emoji/32"
	/// 
	/// 2. Assign the sprites to the library (you can let it fetch them from the folder automatically)
	/// 
	/// 3. In your GenericPopupView subclass, you and set the "emoji1" property to a string value:
	///    e.g. image.property.emoji1 = "emote1"
	/// </summary>
	
	static Dictionary<string, SpriteLibrary> libraries;
	
	public List<string> spriteNames;
	public List<Sprite> sprites;
	
	public string folder;
	
	public Sprite spriteInFolder;
	public string resourceFolder;
	
	void Start () {
		Register();
	}
	
	public void Register()
	{
		if(libraries == null)
			libraries = new Dictionary<string, SpriteLibrary>();
		
		if(folder != null)
		{
			if(libraries.ContainsKey(folder) && libraries[folder] == this)
				return;
			
			libraries[folder] = this;
		}
	}
	
	public static Sprite GetSprite(string folder, string name)
	{
		SpriteLibrary library;
		if(libraries != null && libraries.TryGetValue(folder, out library))
		{
			for(int i=0; i<library.spriteNames.Count; i++)
				if(library.spriteNames[i] == name)
					return library.sprites[i];

			// go looking for the sprite in the resources or asset bundles
			var loadSprite = Resources.Load<Sprite>(folder+"/"+name);
			if(loadSprite == null)
				loadSprite = AssetManager.GetAssetFromBundle<Sprite>(folder, name);

			if(loadSprite != null)
			{
				library.spriteNames.Add(name);
				library.sprites.Add(loadSprite);
				return loadSprite;
			}
			
			Debug.LogError("Sprite "+name+" not found in library "+folder);
			return null;
		}
		
		Debug.LogError("Sprite library "+folder+" does not exist");
		return null;
	}

	void Update()
	{
	}
	
}
