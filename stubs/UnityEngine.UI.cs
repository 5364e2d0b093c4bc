// Stand-in for Unity's UI and events (UnityEngine.UI, UnityEngine.Events): the widgets keep their
// state and call their listeners; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events {
	public delegate void UnityAction ();
	public delegate void UnityAction<T0> (T0 arg0);

	public class UnityEvent {
		List<UnityAction> calls = new List<UnityAction> ();

		public void AddListener (UnityAction call) {
			calls.Add (call);
		}

		public void Invoke () {
			foreach (UnityAction call in calls.ToArray ()) {
				call ();
			}
		}
	}

	public class UnityEvent<T0> {
		List<UnityAction<T0>> calls = new List<UnityAction<T0>> ();

		public void AddListener (UnityAction<T0> call) {
			calls.Add (call);
		}

		public void Invoke (T0 arg0) {
			foreach (UnityAction<T0> call in calls.ToArray ()) {
				call (arg0);
			}
		}
	}
}

namespace UnityEngine.UI {
	public class Text : Behaviour {
		public string text = "";
		public Color color = Color.white;
	}

	public class Image : Behaviour {
		public Sprite sprite;
		public Color color = Color.white;
	}

	public class Button : Behaviour {
		public Events.UnityEvent onClick = new Events.UnityEvent ();
		/// <summary>
		/// Only stored here. Unity's button also ignores clicks and shows its disabled tint while
		/// this is false.
		/// </summary>
		public bool interactable = true;
		public Image image { get { return GetComponent<Image> (); } }
	}

	public class Toggle : Behaviour {
		public Events.UnityEvent<bool> onValueChanged = new Events.UnityEvent<bool> ();
		bool on;

		public bool isOn {
			get { return on; }
			set {
				if (on != value) {
					on = value;
					onValueChanged.Invoke (value);
				}
			}
		}
	}
}
