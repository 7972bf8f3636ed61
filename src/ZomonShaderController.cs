/*
 * Every frame, in the editor as well as in play, publishes the two transforms' directions and the
 * light color and intensities as global shader values.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ZomonShaderController : MonoBehaviour {
	public Transform directional, specular;
	public Color directionalColor = Color.white;
	public float directionalIntensity = 1, specularIntensity = 1f;
	
	private void Update() {
		
		// Vector3.back converted to world space, so it points opposite the transform's forward
		// axis.
		if (directional != null)
			Shader.SetGlobalVector("ZomonLightDirection", directional.TransformDirection(Vector3.back));
		Shader.SetGlobalFloat("ZomonLightIntensity", directionalIntensity);
		Shader.SetGlobalVector("ZomonLightColor", new Vector4(directionalColor.r, directionalColor.g, directionalColor.b, directionalColor.a));
		
		if (specular != null)
			Shader.SetGlobalVector("ZomonSpecularDirection", specular.TransformDirection(Vector3.back));
		Shader.SetGlobalFloat("ZomonSpecularIntensity", specularIntensity);
	}
}
