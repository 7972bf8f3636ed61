/*
 * Every rendered frame, writes grayScale, blur and dim into mat, then blits the camera image
 * through it with bilinear sampling.
 */
using UnityEngine;

public class PostProcessing : MonoBehaviour {

	public Material mat;

	[Range(0,1)]
	public float grayScale = 0;
	[Range(0,1)]
	public float blur = 0;
	[Range(0,1)]
	public float dim = 1;

	void OnRenderImage (RenderTexture source, RenderTexture destination)
	{
		mat.SetFloat("_GrayScale", grayScale);
		mat.SetFloat("_Blur", blur);
		mat.SetFloat("_Dim", dim);
		
		source.filterMode = FilterMode.Bilinear;
		
		Graphics.Blit(source, destination, mat);
	}

}
