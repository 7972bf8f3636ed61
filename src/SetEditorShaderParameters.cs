/*
 * Sets the global shader values _FadeOut (0) and _RimPosition at Start. It repeats this every
 * edit-mode frame while the game is not playing.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SetEditorShaderParameters : MonoBehaviour
{
		public int targetFrameRate = 60;
		
		void Start()
		{
			Shader.SetGlobalFloat("_FadeOut", 0f);
			Shader.SetGlobalVector("_RimPosition", new Vector4(-1, 1, 0, 0));
		}
		
		void Update()
		{
            
			if(!Application.isPlaying)
			{
				Shader.SetGlobalFloat("_FadeOut", 0f);
				Shader.SetGlobalVector("_RimPosition", new Vector4(-1, 1, 0, 0));
			}
		}
}
