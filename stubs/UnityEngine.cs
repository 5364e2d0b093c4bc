// Stand-in for the Unity engine API (UnityEngine), which does not run here: objects and their
// hierarchy, the MonoBehaviour lifecycle found by reflection, coroutines, Instantiate and Destroy,
// scenes registered and frames run from outside (Engine), Time, Input, Camera, PlayerPrefs kept in
// a file, JsonUtility, Debug, and plain math types. Only the members that src/ and player/ call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine {
	public class Object {
		public string name;

		public static GameObject Instantiate (GameObject original, Vector3 position, Quaternion rotation) {
			GameObject go = original.Clone (null);
			go.transform.position = position;
			go.transform.localRotation = rotation;
			Engine.Sync (go);
			return go;
		}

		/// <summary>
		/// Only GameObjects are queued, to go at the end of Engine.Frame. A component passed here
		/// stays, where Unity removes that component.
		/// </summary>
		public static void Destroy (Object obj) {
			if (obj is GameObject go) {
				Engine.destroyed.Add (go);
			}
		}

		public static void DontDestroyOnLoad (Object obj) {
			((GameObject)obj).keep = true;
		}

		internal Object Copy () {
			return (Object)MemberwiseClone ();
		}
	}

	public class GameObject : Object {
		internal List<Component> components = new List<Component> ();
		internal bool active = true, keep;
		public Transform transform;

		public GameObject (string name = "GameObject") {
			this.name = name;
			// Every object starts with a RectTransform here, while Unity gives a plain Transform
			// to an object made with new GameObject.
			AddComponent<RectTransform> ();
			Engine.objects.Add (this);
		}

		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return active; } }
		public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		public void SetActive (bool value) {
			if (active != value) {
				active = value;
				Engine.Sync (this);
			}
		}

		public T AddComponent<T> () where T : Component, new() {
			T c = new T ();
			c.gameObject = this;
			components.Add (c);
			if (c is Transform t) {
				transform = t;
			}
			return c;
		}

		public T GetComponent<T> () {
			foreach (Component c in components) {
				if (c is T t) {
					return t;
				}
			}
			return default (T);
		}

		public T GetComponentInChildren<T> () {
			T found = GetComponent<T> ();
			foreach (Transform child in transform.children) {
				if (found == null && child.gameObject.active) {
					found = child.gameObject.GetComponentInChildren<T> ();
				}
			}
			return found;
		}

		internal GameObject Clone (Transform parent) {
			// Each copied child also gets "(Clone)" on its name, where Unity renames only the
			// root, so Transform.Find by a child's original name fails on a clone here.
			GameObject go = new GameObject (name + "(Clone)");
			go.transform.SetParent (parent);
			go.transform.localPosition = transform.localPosition;
			go.transform.localScale = transform.localScale;
			go.active = active;
			foreach (Component c in components) {
				if (!(c is Transform)) {
					// A shallow copy: fields that point at objects inside the original still point
					// there, where Unity retargets such references to the clone's own parts.
					Component copy = (Component)c.Copy ();
					copy.gameObject = go;
					go.components.Add (copy);
				}
			}
			foreach (Transform child in transform.children) {
				child.gameObject.Clone (go.transform);
			}
			return go;
		}
	}

	public class Component : Object {
		public GameObject gameObject;
		public Transform transform { get { return gameObject.transform; } }

		public T GetComponent<T> () {
			return gameObject.GetComponent<T> ();
		}

		public T GetComponentInChildren<T> () {
			return gameObject.GetComponentInChildren<T> ();
		}
	}

	public class Behaviour : Component {
		public bool enabled = true;
	}

	public class Transform : Component {
		internal List<Transform> children = new List<Transform> ();
		public Transform parent { get; private set; }
		public Vector3 localPosition;
		public Vector3 localScale = new Vector3 (1, 1, 1);
		public Quaternion localRotation;

		/// <summary>
		/// Adds the parents' offsets only and ignores their rotation and scale, which Unity's world
		/// position takes into account.
		/// </summary>
		public Vector3 position {
			get { return parent == null ? localPosition : parent.position + localPosition; }
			set { localPosition = parent == null ? value : value - parent.position; }
		}

		public int childCount { get { return children.Count; } }

		public Transform GetChild (int index) {
			return children[index];
		}

		/// <summary>
		/// Keeps localPosition, so the world position moves with the new parent. Unity's
		/// one-argument SetParent keeps the world position instead.
		/// </summary>
		public void SetParent (Transform p) {
			parent?.children.Remove (this);
			parent = p;
			p?.children.Add (this);
		}

		public Transform Find (string path) {
			Transform t = this;
			foreach (string part in path.Split ('/')) {
				t = t?.children.Find (c => c.gameObject.name == part);
			}
			return t;
		}

		/// <summary>
		/// Always turns in the x-y plane about point, whatever axis is given, where Unity turns
		/// about that axis.
		/// </summary>
		public void RotateAround (Vector3 point, Vector3 axis, float angle) {
			float rad = angle * Mathf.Deg2Rad;
			Vector3 d = position - point;
			position = point + new Vector3 (d.x * MathF.Cos (rad) - d.y * MathF.Sin (rad), d.x * MathF.Sin (rad) + d.y * MathF.Cos (rad), d.z);
			localRotation = new Quaternion { angle = localRotation.angle + angle };
		}
	}

	public class RectTransform : Transform {
		public Vector2 anchoredPosition {
			get { return localPosition; }
			set { localPosition = new Vector3 (value.x, value.y, localPosition.z); }
		}
	}

	public class MonoBehaviour : Behaviour {
		internal bool awoken, onEnabled, started;

		public void StartCoroutine (IEnumerator routine) {
			Engine.Step (new Engine.Routine { owner = this, it = routine });
		}

		public static void print (object message) {
			Debug.Log (message);
		}
	}

	public class WaitForSeconds {
		internal float seconds;

		public WaitForSeconds (float seconds) {
			this.seconds = seconds;
		}
	}

	/// <summary>
	/// The engine's loop, driven by the player: scenes it registered, frames of 1/60 s, and the
	/// lifecycle calls of every behaviour that is active.
	/// </summary>
	public static class Engine {
		internal class Routine {
			public MonoBehaviour owner;
			public IEnumerator it;
			public float until;
		}

		public static List<GameObject> objects = new List<GameObject> ();
		internal static List<GameObject> destroyed = new List<GameObject> ();
		static List<Routine> routines = new List<Routine> ();
		static Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo> ();
		static bool loading;
		internal static int pendingScene = -1;
		public static int scene;
		public static Dictionary<int, Action> scenes = new Dictionary<int, Action> ();

		/// <summary>Takes a GameObject built by the player out of the scene, as a prefab.</summary>
		public static GameObject Prefab (GameObject go) {
			objects.Remove (go);
			foreach (Transform child in go.transform.children) {
				Prefab (child.gameObject);
			}
			return go;
		}

		public static bool Busy { get { return pendingScene >= 0; } }

		public static void Load (int index) {
			scene = index;
			loading = true;
			scenes[index] ();
			loading = false;
			foreach (GameObject go in objects.ToArray ()) {
				if (go.transform.parent == null) {
					Sync (go);
				}
			}
		}

		public static void Frame () {
			Time.time += Time.deltaTime;
			List<MonoBehaviour> live = new List<MonoBehaviour> ();
			foreach (GameObject go in objects) {
				foreach (Component c in go.components) {
					if (c is MonoBehaviour b && b.onEnabled) {
						live.Add (b);
					}
				}
			}
			foreach (MonoBehaviour b in live) {
				if (b.onEnabled && !b.started) {
					b.started = true;
					Call (b, "Start");
				}
			}
			foreach (MonoBehaviour b in live) {
				if (b.onEnabled) {
					Call (b, "Update");
				}
			}
			foreach (Routine r in routines.ToArray ()) {
				if (!routines.Remove (r)) {
					continue;
				}
				if (Time.time >= r.until) {
					Step (r);
				} else {
					routines.Add (r);
				}
			}
			foreach (MonoBehaviour b in live) {
				if (b.onEnabled) {
					Call (b, "LateUpdate");
				}
			}
			// OnGUI runs once an event, and each frame has at least a Layout and a Repaint event.
			for (int guiEvent = 0; guiEvent < 2; guiEvent++) {
				foreach (MonoBehaviour b in live) {
					if (b.onEnabled) {
						Call (b, "OnGUI");
					}
				}
			}
			Input.mouseDown = false;
			Input.keyDown = KeyCode.None;
			foreach (GameObject go in destroyed.ToArray ()) {
				Remove (go);
			}
			destroyed.Clear ();
			if (pendingScene >= 0) {
				int index = pendingScene;
				pendingScene = -1;
				foreach (GameObject go in objects.ToArray ()) {
					if (go.transform.parent == null && !go.keep) {
						Remove (go);
					}
				}
				Load (index);
			}
		}

		internal static void Step (Routine r) {
			bool more;
			try {
				more = r.it.MoveNext ();
			} catch (Exception e) {
				Debug.Log ("Exception: " + e);
				return;
			}
			if (more) {
				// Any other yielded value resumes the routine on the next frame here, while Unity
				// treats some, such as a nested IEnumerator, as a wait until they finish.
				r.until = r.it.Current is WaitForSeconds w ? Time.time + w.seconds : 0;
				routines.Add (r);
			}
		}

		/// <summary>Calls Awake and OnEnable, or OnDisable, as the object's activity now asks.</summary>
		internal static void Sync (GameObject go) {
			if (loading || !objects.Contains (go)) {
				return;
			}
			foreach (Component c in go.components.ToArray ()) {
				if (c is MonoBehaviour b) {
					// Awake waits for the behaviour to be enabled here. Unity calls Awake once the
					// object is active, even while the component is disabled.
					if (go.activeInHierarchy && b.enabled) {
						if (!b.awoken) {
							b.awoken = true;
							Call (b, "Awake");
						}
						if (!b.onEnabled && go.activeInHierarchy) {
							b.onEnabled = true;
							Call (b, "OnEnable");
						}
					} else if (b.onEnabled) {
						Disable (b);
					}
				}
			}
			foreach (Transform child in go.transform.children.ToArray ()) {
				Sync (child.gameObject);
			}
		}

		static void Remove (GameObject go) {
			if (!objects.Remove (go)) {
				return;
			}
			go.transform.SetParent (null);
			foreach (Transform child in go.transform.children.ToArray ()) {
				Remove (child.gameObject);
			}
			foreach (Component c in go.components) {
				if (c is MonoBehaviour b) {
					if (b.onEnabled) {
						Disable (b);
					}
					if (b.awoken) {
						Call (b, "OnDestroy");
					}
				}
			}
		}

		/// <summary>Stops the behaviour's coroutines, as Unity does, and calls OnDisable.</summary>
		static void Disable (MonoBehaviour b) {
			b.onEnabled = false;
			routines.RemoveAll (r => r.owner == b);
			Call (b, "OnDisable");
		}

		static void Call (MonoBehaviour b, string name) {
			MethodInfo m;
			if (!methods.TryGetValue ((b.GetType (), name), out m)) {
				m = b.GetType ().GetMethod (name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
				methods[(b.GetType (), name)] = m;
			}
			try {
				m?.Invoke (b, null);
			} catch (TargetInvocationException e) {
				Debug.Log ("Exception: " + e.InnerException);
			}
		}
	}

	public static class Time {
		public static float time;
		/// <summary>
		/// Fixed at 1/60 s, so 30 frames are exactly 0.5 s of Time.time, where Unity measures each
		/// real frame.
		/// </summary>
		public static readonly float deltaTime = 1f / 60f;
	}

	public enum KeyCode { None, Escape }

	/// <summary>Input that the player sets before a frame; presses last that one frame.</summary>
	public static class Input {
		public static Vector3 mousePosition;
		public static bool mouseDown, mouseHeld;
		public static KeyCode keyDown;

		public static bool GetMouseButtonDown (int button) {
			return mouseDown;
		}

		public static bool GetMouseButton (int button) {
			return mouseHeld;
		}

		public static bool GetKeyDown (KeyCode key) {
			return keyDown == key;
		}
	}

	/// <summary>The one orthographic camera at the origin: 19.2 units high over 1080 x 1920 px.</summary>
	public class Camera {
		public static Camera main = new Camera ();
		public float orthographicSize = 9.6f;
		public int pixelWidth = Screen.width, pixelHeight = Screen.height;
		public float nearClipPlane = 0.3f;
		public float aspect { get { return (float)pixelWidth / pixelHeight; } }

		public Vector3 ScreenToWorldPoint (Vector3 p) {
			// One pixel is 9.6 * 2 / 1920 = 0.01 units, so pixel (540, 960) is world (0, 0) and
			// (0, 960) is (-5.4, 0). z passes through unchanged, where Unity reads it as the
			// distance from the camera.
			float unit = orthographicSize * 2 / pixelHeight;
			return new Vector3 ((p.x - pixelWidth / 2f) * unit, (p.y - pixelHeight / 2f) * unit, p.z);
		}

		public Vector3 WorldToScreenPoint (Vector3 p) {
			float unit = orthographicSize * 2 / pixelHeight;
			return new Vector3 (p.x / unit + pixelWidth / 2f, p.y / unit + pixelHeight / 2f, p.z);
		}
	}

	public static class Screen {
		public const int width = 1080, height = 1920;
	}

	public static class Application {
		public static string persistentDataPath = ".", temporaryCachePath = Path.GetTempPath ();
	}

	/// <summary>Keys and values in persistentDataPath/prefs.txt, a line each, written at every change.</summary>
	public static class PlayerPrefs {
		static Dictionary<string, string> values;
		static string loaded;

		/// <summary>The file's path, its values read in when the path has changed.</summary>
		static string Loaded () {
			string path = Path.Combine (Application.persistentDataPath, "prefs.txt");
			if (path != loaded) {
				loaded = path;
				values = new Dictionary<string, string> ();
				if (File.Exists (path)) {
					foreach (string line in File.ReadAllLines (path)) {
						string[] kv = line.Split ('\t', 2);
						values[kv[0]] = kv[1];
					}
				}
			}
			return path;
		}

		public static string GetString (string key, string defaultValue = "") {
			Loaded ();
			return values.TryGetValue (key, out string v) ? v : defaultValue;
		}

		public static int GetInt (string key, int defaultValue = 0) {
			return int.Parse (GetString (key, defaultValue.ToString ()));
		}

		public static void SetString (string key, string value) {
			string path = Loaded ();
			values[key] = value;
			List<string> lines = new List<string> ();
			foreach (KeyValuePair<string, string> kv in values) {
				lines.Add (kv.Key + "\t" + kv.Value);
			}
			Directory.CreateDirectory (Application.persistentDataPath);
			File.WriteAllLines (path, lines);
		}

		public static void SetInt (string key, int value) {
			SetString (key, value.ToString ());
		}

		/// <summary>
		/// Empty, because each SetString already writes the file. In Unity, changes reach disk on
		/// Save or when the application quits.
		/// </summary>
		public static void Save () {
		}
	}

	public static class JsonUtility {
		static JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

		/// <summary>
		/// System.Text.Json also writes public properties, which Unity's JsonUtility leaves out,
		/// and it skips private fields marked SerializeField, which Unity writes.
		/// </summary>
		public static string ToJson (object obj) {
			return JsonSerializer.Serialize (obj, obj.GetType (), options);
		}

		public static T FromJson<T> (string json) {
			return JsonSerializer.Deserialize<T> (json, options);
		}
	}

	public static class Debug {
		public static void Log (object message) {
			Console.WriteLine (message);
		}
	}

	public struct Vector2 {
		public float x, y;
		public static readonly Vector2 zero = new Vector2 (0, 0);

		public Vector2 (float x, float y) {
			this.x = x;
			this.y = y;
		}

		public static Vector2 operator + (Vector2 a, Vector2 b) { return new Vector2 (a.x + b.x, a.y + b.y); }
		public static Vector2 operator - (Vector2 a, Vector2 b) { return new Vector2 (a.x - b.x, a.y - b.y); }
		public static Vector2 operator * (Vector2 a, float d) { return new Vector2 (a.x * d, a.y * d); }
		public static implicit operator Vector3 (Vector2 v) { return new Vector3 (v.x, v.y, 0); }
		public static implicit operator Vector2 (Vector3 v) { return new Vector2 (v.x, v.y); }

		public static Vector2 LerpUnclamped (Vector2 a, Vector2 b, float t) {
			return a + (b - a) * t;
		}
	}

	public struct Vector3 {
		public float x, y, z;

		public Vector3 (float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 operator + (Vector3 a, Vector3 b) { return new Vector3 (a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator - (Vector3 a, Vector3 b) { return new Vector3 (a.x - b.x, a.y - b.y, a.z - b.z); }
	}

	/// <summary>A rotation about the z axis, all that a 2D board turns by.</summary>
	public struct Quaternion {
		public float angle;
		public static readonly Quaternion identity = new Quaternion ();

		public static Quaternion AngleAxis (float angle, Vector3 axis) {
			return new Quaternion { angle = angle };
		}
	}

	public struct Color {
		public float r, g, b, a;
		public static readonly Color white = new Color (1, 1, 1, 1);

		public Color (float r, float g, float b, float a) {
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public struct Rect {
		public float x, y, width, height;

		public Rect (float x, float y, float width, float height) {
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public static class Mathf {
		public const float Deg2Rad = MathF.PI / 180f;
		public static float Abs (float f) { return Math.Abs (f); }
		public static int RoundToInt (float f) { return (int)Math.Round (f); }
		public static int Min (int a, int b) { return Math.Min (a, b); }
		public static int Max (int a, int b) { return Math.Max (a, b); }
		public static float Lerp (float a, float b, float t) { return a + (b - a) * Math.Clamp (t, 0, 1); }
	}

	public static class Random {
		static System.Random random = new System.Random ();
		public static float value { get { return (float)random.NextDouble (); } }
	}

	/// <summary>A straight line from (t0, v0) to (t1, v1), held flat outside it.</summary>
	public class AnimationCurve {
		float t0, v0, t1, v1;

		public static AnimationCurve Linear (float t0, float v0, float t1, float v1) {
			return new AnimationCurve { t0 = t0, v0 = v0, t1 = t1, v1 = v1 };
		}

		public float Evaluate (float t) {
			return Mathf.Lerp (v0, v1, (t - t0) / (t1 - t0));
		}
	}

	/// <summary>Plays no clip; Play raises the clip's event at once.</summary>
	public class Animator : Behaviour {
		public Events.UnityEvent clipEvent = new Events.UnityEvent ();

		public void Play (string stateName, int layer, float normalizedTime) {
			clipEvent.Invoke ();
		}
	}

	public class Sprite : Object {
		public Texture2D texture;
		public Rect textureRect;
	}

	public class SpriteRenderer : Component {
		public Sprite sprite;
	}

	public class TextAsset : Object {
		public string text { get; private set; }

		public TextAsset (string text) {
			this.text = text;
		}
	}

	public class AudioClip : Object {
	}

	/// <summary>A sound device that only says what it plays.</summary>
	public class AudioSource : Behaviour {
		public AudioClip clip;

		public void Play () {
			Debug.Log ("AudioSource plays " + clip.name);
		}

		public void Stop () {
			Debug.Log ("AudioSource stops " + clip.name);
		}

		public void PlayOneShot (AudioClip clip) {
			Debug.Log ("AudioSource plays " + clip.name);
		}
	}
}

namespace UnityEngine.SceneManagement {
	public static class SceneManager {
		/// <summary>Loads the scene that the player registered at the end of this frame.</summary>
		public static void LoadScene (int sceneBuildIndex) {
			Engine.pendingScene = sceneBuildIndex;
		}
	}
}
