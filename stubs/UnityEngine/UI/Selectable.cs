// Stand-in for UnityEngine.UI's Selectable family (Selectable, Button, Toggle, ToggleGroup, InputField): stored state; a pointer click invokes the events.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour
	{
		public bool interactable { get; set; } = true;
		public override bool IsActive() => base.IsActive() && interactable;
	}

	public class Button : Selectable, IPointerClickHandler
	{
		public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
		public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive()) onClick.Invoke(); }
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		public class ToggleEvent : UnityEvent<bool> { }
		public ToggleEvent onValueChanged = new ToggleEvent();
		ToggleGroup _group;
		bool on;

		public ToggleGroup group
		{
			get => _group;
			set { _group?.toggles.Remove(this); _group = value; if (value != null) { value.toggles.Add(this); if (on) value.NotifyToggleOn(this); } }
		}

		public bool isOn
		{
			get => on;
			set
			{
				if (on == value) return;
				on = value;
				if (value && _group != null) _group.NotifyToggleOn(this);
				onValueChanged.Invoke(value);
			}
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (!IsActive()) return;
			// A toggle that is on in a group cannot be clicked off, as in Unity with
			// allowSwitchOff false; this group has no allowSwitchOff setting.
			if (on && _group != null) return;
			isOn = !on;
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		internal readonly List<Toggle> toggles = new List<Toggle>();
		internal void NotifyToggleOn(Toggle t) { foreach (var o in toggles.ToArray()) if (o != t) o.isOn = false; }
	}

	public class InputField : Selectable
	{
		public class SubmitEvent : UnityEvent<string> { }
		string _text = "";
		public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
		public int characterLimit { get; set; }

		public string text
		{
			get => _text;
			set
			{
				value ??= "";
				if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
				_text = value;
			}
		}
	}
}
