// Stand-in for Godot's UI controls: they keep their properties and raise their events when the
// start's typed commands (click, select, activate, type, slide) work them. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public enum HorizontalAlignment { Left, Center, Right, Fill }

    public partial class CanvasItem : Node
    {
        public bool Visible { get; set; } = true;
        public Color Modulate { get; set; } = new(1, 1, 1);
        public bool IsVisibleInTree() => Visible && (GetParent() is not CanvasItem p || p.IsVisibleInTree());
    }

    public partial class Control : CanvasItem
    {
        public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
        public enum GrowDirection { Begin, End, Both }
        public enum MouseFilterEnum { Stop, Pass, Ignore }
        [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

        private readonly Dictionary<string, object> _themeOverrides = new();
        public float AnchorLeft { get; set; }
        public float AnchorTop { get; set; }
        public float AnchorRight { get; set; }
        public float AnchorBottom { get; set; }
        public float OffsetLeft { get; set; }
        public float OffsetTop { get; set; }
        public float OffsetRight { get; set; }
        public float OffsetBottom { get; set; }
        public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
        public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
        public Vector2 CustomMinimumSize { get; set; }
        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
        public MouseFilterEnum MouseFilter { get; set; }

        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            bool full = preset == LayoutPreset.FullRect, center = preset == LayoutPreset.Center;
            // Only FullRect (anchors 0 to 1) and Center (all 0.5) are told apart; every other
            // preset puts all four anchors at 0, and offsets are never touched, unlike Godot,
            // which sets each preset's own anchors and offsets.
            AnchorLeft = AnchorTop = full ? 0 : center ? 0.5f : 0;
            AnchorRight = AnchorBottom = full ? 1 : center ? 0.5f : 0;
        }

        public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides[name] = constant;
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides[name] = fontSize;
        public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides[name] = stylebox;
    }

    public partial class Container : Control { }
    public partial class BoxContainer : Container { }
    public partial class VBoxContainer : BoxContainer { }
    public partial class HBoxContainer : BoxContainer { }
    public partial class MarginContainer : Container { }
    public partial class PanelContainer : Container { }
    public partial class Separator : Control { }
    public partial class HSeparator : Separator { }

    public partial class ColorRect : Control
    {
        public Color Color { get; set; } = new(1, 1, 1);
    }

    public partial class Label : Control
    {
        public string Text { get; set; } = "";
        public HorizontalAlignment HorizontalAlignment { get; set; }
    }

    public partial class BaseButton : Control
    {
        public event Action Pressed;
        public bool Disabled { get; set; }
        internal void Press() { if (!Disabled) Pressed?.Invoke(); }
    }

    public partial class Button : BaseButton
    {
        public string Text { get; set; } = "";
    }

    public partial class OptionButton : Button
    {
        private readonly List<(string Label, int Id)> _items = new();
        public event Action<long> ItemSelected;
        public int Selected { get; private set; } = -1;
        public int ItemCount => _items.Count;

        public void AddItem(string label, int id = -1)
        {
            _items.Add((label, id < 0 ? _items.Count : id));
            if (Selected < 0) Select(0);
        }

        public void Select(int idx)
        {
            Selected = idx >= 0 && idx < _items.Count ? idx : -1;
            Text = Selected >= 0 ? _items[Selected].Label : "";
        }

        public void Clear() { _items.Clear(); Select(-1); }
        public int GetItemId(int idx) => _items[idx].Id;
        public string GetItemText(int idx) => _items[idx].Label;

        /// <summary>What a user's pick does: selects the item and raises ItemSelected.</summary>
        internal bool Pick(string label)
        {
            int idx = _items.FindIndex(i => i.Label == label);
            if (idx < 0 || Disabled) return false;
            Select(idx);
            ItemSelected?.Invoke(idx);
            return true;
        }
    }

    public partial class LineEdit : Control
    {
        public string Text { get; set; } = "";
    }

    public partial class Range : Control
    {
        private double _value;
        public event Action<double> ValueChanged;
        public double MinValue { get; set; }
        public double MaxValue { get; set; } = 100;
        public double Step { get; set; } = 1;

        public double Value
        {
            get => _value;
            set
            {
                // This clamps to the range but never snaps to Step, unlike Godot, which rounds to
                // the nearest step; here 2.4 with Step 1 stays 2.4.
                double v = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
                if (v == _value) return;
                _value = v;
                ValueChanged?.Invoke(v);
            }
        }
    }

    public partial class ProgressBar : Range
    {
        public bool ShowPercentage { get; set; } = true;
    }

    public partial class Slider : Range { }
    public partial class HSlider : Slider { }

    public partial class StyleBox : Resource { }
    public partial class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; }
        public int CornerRadius { get; private set; }
        public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
    }

    public partial class TreeItem : GodotObject
    {
        internal readonly List<TreeItem> Children = new();
        private readonly Dictionary<int, string> _text = new();
        private readonly Dictionary<int, Variant> _meta = new();
        public void SetText(int column, string text) => _text[column] = text;
        public string GetText(int column) => _text.TryGetValue(column, out var t) ? t : "";
        public void SetMetadata(int column, Variant meta) => _meta[column] = meta;
        public Variant GetMetadata(int column) => _meta.TryGetValue(column, out var m) ? m : default;
    }

    public partial class Tree : Control
    {
        private TreeItem _root;
        private TreeItem _selected;
        public event Action ItemActivated;
        public int Columns { get; set; } = 1;
        public bool ColumnTitlesVisible { get; set; }
        public bool HideRoot { get; set; }

        /// <summary>
        /// These three column setters ignore their arguments, unlike Godot, which stores titles,
        /// expansion and widths.
        /// </summary>
        public void SetColumnTitle(int column, string title) { }
        public void SetColumnExpand(int column, bool expand) { }
        public void SetColumnCustomMinimumWidth(int column, int minWidth) { }

        public TreeItem CreateItem(TreeItem parent = null, int index = -1)
        {
            var item = new TreeItem();
            // The index argument is ignored and each item is appended to its parent's children,
            // whereas Godot inserts it at that index.
            if (parent == null && _root == null) _root = item;
            else (parent ?? _root).Children.Add(item);
            return item;
        }

        public void Clear() { _root = null; _selected = null; }
        public TreeItem GetSelected() => _selected;
        internal IEnumerable<TreeItem> Rows() => _root?.Children ?? Enumerable.Empty<TreeItem>();

        internal bool Pick(string text)
        {
            var row = Rows().FirstOrDefault(r => r.GetText(0) == text);
            if (row == null) return false;
            _selected = row;
            return true;
        }

        internal void Activate() { if (_selected != null) ItemActivated?.Invoke(); }
    }
}
