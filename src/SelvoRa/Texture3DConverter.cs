/*
 * Rebuilds a clamped ARGB32 3D texture without mipmaps from a 2D image that is width*depth pixels
 * wide and height pixels tall, with each row holding every depth slice side by side.
 */
using UnityEngine;
using System;

namespace SelvoRa
{
	public class Texture3DConverter
	{
		
		public static string FilenameExtension {
			get { return ".asset"; }
		}
		
		public static Texture3D Convert (Texture2D tex2D, int width, int height, int depth)
		{
			if (!ValidImport (tex2D))
				return null;
			
			// Note: "tex2D" is actually the vertical 2D slices of the 3D texture!
		
			// Convert pixel array from vertical slices to a 3D pixel array
			Color[] pixelsArray = tex2D.GetPixels ();
			Color[] pixels = new Color[pixelsArray.Length];
			
			for (int y = 0; y < height; y++)
				for (int i = 0; i < width*depth; i++)
					pixels [(i%width) + y*width + (i/width)*width*height] = pixelsArray [i + y*width*depth];
		
			Texture3D tex3D = new Texture3D (width, height, depth, TextureFormat.ARGB32, false);
			tex3D.SetPixels (pixels);
			tex3D.wrapMode = TextureWrapMode.Clamp;
			tex3D.Apply ();
			
			return tex3D;
		}
		
		public static bool ValidImport (Texture2D tex2D)
		{
			return true;
		}
	}
}
