using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
	/// <summary>
	/// The player's side: typed commands, one per line (see README). An object path names active
	/// objects as GameObject.Find does: "A/B/C" is an object C under B under A, A at any depth;
	/// a leading "/" puts A at the root. A path or argument with spaces goes in double quotes.
	/// </summary>
	public class Commands
	{
		readonly TextWriter output;

		public Commands(TextWriter output)
		{
			this.output = output;
		}

		public void Run(TextReader input)
		{
			string line;
			while ((line = input.ReadLine()) != null)
				Execute(line);
		}

		public void Execute(string line)
		{
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#"))
				return;
			output.WriteLine("> " + line);
			int pos = 0;
			string command = Next(line, ref pos);
			string path;
			try {
				switch (command) {
				case "frames":
					EngineHost.RunFrames(int.Parse(Next(line, ref pos), CultureInfo.InvariantCulture));
					break;
				case "wait":
					EngineHost.RunSeconds(float.Parse(Next(line, ref pos), CultureInfo.InvariantCulture));
					break;
				case "print":
					foreach (string shown in Screen())
						output.WriteLine(shown);
					break;
				case "objects":
					foreach (string shown in Objects())
						output.WriteLine(shown);
					break;
				case "tap":
					// A tap reaches the button or toggle as a click; an inactive or non-interactable one ignores it.
					ExecuteEvents.Execute(Find<Selectable>(Next(line, ref pos)).gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
					break;
				case "type":
					// Focus, text, leave: the field's onEndEdit gets the text.
					InputField input = Find<InputField>(Next(line, ref pos));
					input.ActivateInputField();
					input.text = line.Substring(pos).Trim();
					input.DeactivateInputField();
					break;
				case "call":
					path = Next(line, ref pos);
					string[] target = Next(line, ref pos).Split('.');
					List<string> args = new List<string>();
					for (string arg = Next(line, ref pos); arg != null; arg = Next(line, ref pos))
						args.Add(arg);
					Call(path, target[0], target[1], args);
					break;
				case "push":
					Push(line, pos);
					break;
				default:
					throw new InvalidOperationException("unknown command");
				}
			}
			catch (Exception e) {
				output.WriteLine("! " + e.Message);
			}
		}

		/// <summary>Path and text of every active, non-empty Text, one per line.</summary>
		public static List<string> Screen()
		{
			return UnityEngine.Object.FindObjectsOfType<Text>()
				.Where(t => t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text))
				.Select(t => PathOf(t.transform) + ": " + t.text.Replace("\n", "\\n"))
				.ToList();
		}

		/// <summary>
		/// What shows only in 3D: path and screen point ("x,y", as `call` takes it) of every active object with
		/// an enabled renderer that the main camera sees.
		/// </summary>
		public static List<string> Objects()
		{
			List<string> shown = new List<string>();
			Camera camera = Camera.main;
			if (camera == null)
				return shown;
			foreach (Renderer renderer in UnityEngine.Object.FindObjectsOfType<Renderer>()) {
				Vector3 point = camera.WorldToScreenPoint(renderer.transform.position);
				if (renderer.enabled && point.z > 0 && point.x >= 0 && point.x <= UnityEngine.Screen.width && point.y >= 0 && point.y <= UnityEngine.Screen.height)
					shown.Add(PathOf(renderer.transform) + " " + Mathf.RoundToInt(point.x) + "," + Mathf.RoundToInt(point.y));
			}
			return shown;
		}

		// The first public method of that name whose parameters take the arguments; optional ones left out get
		// their defaults.
		static void Call(string path, string componentName, string methodName, List<string> args)
		{
			Component component = UnityEngine.Object.FindObjectsOfType<Component>()
				.FirstOrDefault(c => c.GetType().Name == componentName && Matches(c.transform, path));
			if (component == null)
				throw new InvalidOperationException("no active " + componentName + " at " + path);
			foreach (MethodInfo method in component.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)) {
				ParameterInfo[] parameters = method.GetParameters();
				if (method.Name != methodName || args.Count > parameters.Length || parameters.Skip(args.Count).Any(p => !p.IsOptional))
					continue;
				object[] values = new object[parameters.Length];
				try {
					for (int i = 0; i < parameters.Length; i++)
						values[i] = i < args.Count ? Argument(args[i], parameters[i].ParameterType) : parameters[i].DefaultValue;
				}
				catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException || e is IndexOutOfRangeException) {
					continue;
				}
				try {
					method.Invoke(component, values);
				}
				catch (TargetInvocationException e) {
					// As Unity does for a listener wired in the scene: logged, and the frame goes on.
					Debug.LogException(e.InnerException);
				}
				return;
			}
			throw new InvalidOperationException("no public method " + componentName + "." + methodName + " taking " + string.Join(" ", args));
		}

		// What a button or an event trigger passes: "x,y" is a pointer event at that screen point pressed through
		// the main camera; an enum by name; else the value converted.
		static object Argument(string arg, Type type)
		{
			if (typeof(BaseEventData).IsAssignableFrom(type)) {
				string[] xy = arg.Split(',');
				Vector2 point = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
				Camera camera = Camera.main;
				return new PointerEventData(EventSystem.current) {
					position = point,
					pressPosition = point,
					pointerPressRaycast = new RaycastResult { module = camera == null ? null : camera.GetComponent<PhysicsRaycaster>() }
				};
			}
			if (type.IsEnum)
				return Enum.Parse(type, arg);
			return Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
		}

		// A push notification with the given key=value pairs (a pair with spaces in quotes), delivered as the push service would: values as text.
		static void Push(string line, int pos)
		{
			Dictionary<string, object> notification = new Dictionary<string, object>();
			for (string pair = Next(line, ref pos); pair != null; pair = Next(line, ref pos)) {
				string[] keyValue = pair.Split('=', 2);
				notification[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : "";
			}
			Prime31.GoogleCloudMessagingManager.DeliverNotification(notification);
		}

		static T Find<T>(string path) where T : Component
		{
			T found = UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => Matches(c.transform, path));
			if (found == null)
				throw new InvalidOperationException("no active " + typeof(T).Name + " at " + path);
			return found;
		}

		static bool Matches(Transform transform, string path)
		{
			if (path == null)
				return false;
			string[] names = path.Trim('/').Split('/');
			for (int i = names.Length - 1; i >= 0; i--) {
				if (transform == null || transform.name != names[i])
					return false;
				transform = transform.parent;
			}
			return !path.StartsWith("/") || transform == null;
		}

		static string PathOf(Transform transform)
		{
			string path = transform.name;
			for (Transform t = transform.parent; t != null; t = t.parent)
				path = t.name + "/" + path;
			return path;
		}

		// Next word of the line, or the text between double quotes; null at the end.
		static string Next(string line, ref int pos)
		{
			while (pos < line.Length && char.IsWhiteSpace(line[pos]))
				pos++;
			if (pos >= line.Length)
				return null;
			int start = pos;
			if (line[pos] == '"') {
				int end = line.IndexOf('"', pos + 1);
				if (end < 0)
					end = line.Length;
				pos = Math.Min(end + 1, line.Length);
				return line.Substring(start + 1, end - start - 1);
			}
			while (pos < line.Length && !char.IsWhiteSpace(line[pos]))
				pos++;
			return line.Substring(start, pos - start);
		}
	}
}
