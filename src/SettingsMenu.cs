/*
 * Builds a settings overlay entirely in code: a dimmed backdrop, then a centred panel with one
 * rebind button per bindable action, a volume slider, gender and skin pickers, and a Back button
 * that raises Closed. Every control change is written to GameSettings.Instance and saved at once.
 * Rebinding is a small state machine: a row button records the pending action, _Input takes the
 * next key or mouse press, and EndRebind clears the state and relabels all buttons. The skin list
 * is rebuilt whenever EntitlementService raises Changed.
 */
using System.Collections.Generic;
using Godot;

namespace Sword
{
	/// Simple controls settings: rebind keyboard/mouse actions and set volume.
	public partial class SettingsMenu : Control
	{
		[Signal] public delegate void ClosedEventHandler();

		/// <summary>
		/// Action name to its button, filled in BuildUi so RefreshLabels can rewrite every label at
		/// once.
		/// </summary>
		private readonly Dictionary<string, Button> _bindButtons = new();
		/// <summary>
		/// Non-null only while a rebind is pending; _Input ignores all events otherwise.
		/// </summary>
		private string _waitingAction;
		private Button _waitingButton;
		private OptionButton _skin;
		// Kept parallel to the skin items, so an item index is also an index here.
		private readonly List<SkinDef> _owned = new();

		public override void _Ready()
		{
			BuildUi();
			RefreshLabels();
			// Ownership can change after the menu is built (a backend fetch), so the skin list follows it.
			EntitlementService.Changed += RefreshSkins;
		}

		public override void _ExitTree() => EntitlementService.Changed -= RefreshSkins;

		private void BuildUi()
		{
			SetAnchorsPreset(LayoutPreset.FullRect);

			// Ignore lets mouse clicks pass through the dim layer instead of being caught by it.
			var dim = new ColorRect { Color = new Color(0, 0, 0, 0.55f), MouseFilter = MouseFilterEnum.Ignore };
			dim.SetAnchorsPreset(LayoutPreset.FullRect);
			AddChild(dim);

			var panel = new PanelContainer();
			panel.SetAnchorsPreset(LayoutPreset.Center);
			panel.GrowHorizontal = GrowDirection.Both;
			panel.GrowVertical = GrowDirection.Both;
			AddChild(panel);

			var margin = new MarginContainer();
			foreach (var side in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
				margin.AddThemeConstantOverride(side, 28);
			panel.AddChild(margin);

			var vbox = new VBoxContainer();
			vbox.AddThemeConstantOverride("separation", 10);
			margin.AddChild(vbox);

			var title = new Label { Text = "Settings", HorizontalAlignment = HorizontalAlignment.Center };
			title.AddThemeFontSizeOverride("font_size", 30);
			vbox.AddChild(title);

			vbox.AddChild(new Label
			{
				Text = "Click a control, then press a key or mouse button.",
				HorizontalAlignment = HorizontalAlignment.Center
			});

			vbox.AddChild(new HSeparator());

			foreach (var (action, label) in GameSettings.Bindable)
			{
				var row = new HBoxContainer();
				row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(170, 0) });

				var btn = new Button { CustomMinimumSize = new Vector2(190, 0) };
				string captured = action;
				// The button passes itself so BeginRebind can disable it and show the prompt text.
				btn.Pressed += () => BeginRebind(captured, btn);
				row.AddChild(btn);

				_bindButtons[action] = btn;
				vbox.AddChild(row);
			}

			vbox.AddChild(new HSeparator());

			var volRow = new HBoxContainer();
			volRow.AddChild(new Label { Text = "Master Volume", CustomMinimumSize = new Vector2(170, 0) });
			var slider = new HSlider
			{
				MinValue = 0,
				MaxValue = 1,
				Step = 0.01,
				Value = GameSettings.Instance.MasterVolume,
				CustomMinimumSize = new Vector2(190, 0),
				SizeFlagsVertical = SizeFlags.ShrinkCenter,
			};
			slider.ValueChanged += (double v) =>
			{
				GameSettings.Instance.SetVolume((float)v);
				GameSettings.Instance.Save();
			};
			volRow.AddChild(slider);
			vbox.AddChild(volRow);

			vbox.AddChild(new HSeparator());
			BuildCharacterRows(vbox);

			vbox.AddChild(new HSeparator());

			var back = new Button { Text = "Back" };
			back.Pressed += () =>
			{
				if (_waitingAction != null) CancelRebind();
				EmitSignal(SignalName.Closed);
			};
			vbox.AddChild(back);
		}

		private void BuildCharacterRows(VBoxContainer vbox)
		{
			// Gender.
			var genRow = new HBoxContainer();
			genRow.AddChild(new Label { Text = "Character", CustomMinimumSize = new Vector2(170, 0) });
			var gender = new OptionButton { CustomMinimumSize = new Vector2(190, 0) };
			gender.AddItem("Male", (int)Character.Gender.Male);
			gender.AddItem("Female", (int)Character.Gender.Female);
			// Select takes an item position, so this relies on the enum values matching the order
			// the two items were added.
			gender.Select((int)GameSettings.Instance.SelectedGender);
			gender.ItemSelected += (long index) =>
			{
				// Maps the picked position back to the stored id, then to the enum.
				GameSettings.Instance.SetGender((Character.Gender)gender.GetItemId((int)index));
				GameSettings.Instance.Save();
			};
			genRow.AddChild(gender);
			vbox.AddChild(genRow);

			// Skin — owned cosmetics only.
			var skinRow = new HBoxContainer();
			skinRow.AddChild(new Label { Text = "Skin", CustomMinimumSize = new Vector2(170, 0) });
			var skin = _skin = new OptionButton { CustomMinimumSize = new Vector2(190, 0) };
			// Needs _skin assigned on the line above, since RefreshSkins fills it.
			RefreshSkins();
			skin.ItemSelected += (long index) =>
			{
				// Works because _owned holds the same skins in the same order as the picker items.
				GameSettings.Instance.SetSkin(_owned[(int)index].Id);
				GameSettings.Instance.Save();
			};
			skinRow.AddChild(skin);
			vbox.AddChild(skinRow);
		}

		private void RefreshSkins()
		{
			_skin.Clear();
			_owned.Clear();
			foreach (var s in SkinCatalog.All)
			{
				if (!EntitlementService.Owns(s.Id)) continue;
				_skin.AddItem(s.DisplayName);
				_owned.Add(s);
			}
			// If the effective skin is not owned, FindIndex returns -1 and the first owned skin is
			// shown instead.
			var cur = _owned.FindIndex(d => d.Id == GameSettings.Instance.EffectiveSkinId);
			_skin.Select(cur >= 0 ? cur : 0);
		}

		public override void _Input(InputEvent @event)
		{
			if (_waitingAction == null) return;

			InputEvent captured = null;
			// Echo events are skipped so a held key is not taken as a repeat press; Escape cancels
			// instead of being bound.
			if (@event is InputEventKey key && key.Pressed && !key.Echo)
			{
				if (key.Keycode == Key.Escape) // cancel rebinding
				{
					CancelRebind();
					GetViewport().SetInputAsHandled();
					return;
				}
				// The stored event holds only the keycode, so modifiers on the press are not part
				// of the binding.
				captured = new InputEventKey { Keycode = key.Keycode };
			}
			else if (@event is InputEventMouseButton mb && mb.Pressed)
			{
				captured = new InputEventMouseButton { ButtonIndex = mb.ButtonIndex };
			}

			if (captured != null)
			{
				GameSettings.Instance.Rebind(_waitingAction, captured);
				GameSettings.Instance.Save();
				EndRebind();
				// Marks the press as handled so it does not also reach the game as input.
				GetViewport().SetInputAsHandled();
			}
		}

		private void BeginRebind(string action, Button btn)
		{
			// Starting a second rebind first restores the previous button.
			if (_waitingAction != null) CancelRebind();
			_waitingAction = action;
			_waitingButton = btn;
			btn.Text = "Press a key…";
			btn.Disabled = true;
		}

		private void CancelRebind() => EndRebind();

		private void EndRebind()
		{
			// Only re-enables the button; its text comes back through RefreshLabels.
			if (_waitingButton != null) _waitingButton.Disabled = false;
			_waitingAction = null;
			_waitingButton = null;
			RefreshLabels();
		}

		private void RefreshLabels()
		{
			foreach (var (action, btn) in _bindButtons)
				btn.Text = GameSettings.Instance.BindingLabel(action);
		}
	}
}
