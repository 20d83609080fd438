// Stand-in for the RAGENativeUI library: menus that open, move with the keys (Up/Down/Enter/Back/Left/Right), fire item events and paint on the host's frame.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rage;
using RAGENativeUI.Common;
using RAGENativeUI.Elements;

namespace RAGENativeUI
{
    public delegate void ItemSelectEvent(UIMenu sender, UIMenuItem selectedItem, int index);
    public delegate void ItemCheckboxEvent(UIMenu sender, UIMenuCheckboxItem checkboxItem, bool Checked);
    public delegate void ItemListEvent(UIMenu sender, UIMenuListItem listItem, int newIndex);

    public class UIMenuItem
    {
        public UIMenuItem(string text, string description = "") { Text = text; Description = description; }
        public string Text { get; set; }
        public string Description { get; set; }
        internal virtual string Value => null;
    }

    public class UIMenuCheckboxItem : UIMenuItem
    {
        public UIMenuCheckboxItem(string text, bool check, string description = "") : base(text, description) { Checked = check; }
        public bool Checked { get; set; }
        internal override string Value => Checked ? "[X]" : "[ ]";
    }

    public class UIMenuListItem : UIMenuItem
    {
        public UIMenuListItem(string text, string description, params object[] items) : base(text, description) { Items = new List<object>(items); }
        public List<object> Items { get; }
        public int Index { get; set; }
        public object SelectedItem => Items.Count == 0 ? null : Items[Index];
        internal override string Value => "< " + SelectedItem + " >";
    }

    public class UIMenu
    {
        public UIMenu(string title, string subtitle) { Title = title; Subtitle = subtitle; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public List<UIMenuItem> MenuItems { get; } = new List<UIMenuItem>();
        public int CurrentSelection { get; set; }
        public bool Visible { get; set; }
        public event ItemSelectEvent OnItemSelect;
        public event ItemCheckboxEvent OnCheckboxChange;
        public event ItemListEvent OnListChange;

        public void AddItem(UIMenuItem item) => MenuItems.Add(item);

        internal void ProcessControl()
        {
            bool back = Game.IsKeyDown(Keys.Back), up = Game.IsKeyDown(Keys.Up), down = Game.IsKeyDown(Keys.Down), enter = Game.IsKeyDown(Keys.Enter);
            int step = (Game.IsKeyDown(Keys.Right) ? 1 : 0) - (Game.IsKeyDown(Keys.Left) ? 1 : 0), n = MenuItems.Count;
            if (back) { Visible = false; return; }
            if (n == 0) return;
            CurrentSelection = (CurrentSelection + (down ? 1 : 0) - (up ? 1 : 0) + n) % n;
            UIMenuItem item = MenuItems[CurrentSelection];
            if (step != 0 && item is UIMenuListItem list && list.Items.Count > 0)
            {
                list.Index = (list.Index + step + list.Items.Count) % list.Items.Count;
                OnListChange?.Invoke(this, list, list.Index);
            }
            if (!enter) return;
            if (item is UIMenuCheckboxItem box)
            {
                box.Checked = !box.Checked;
                OnCheckboxChange?.Invoke(this, box, box.Checked);
            }
            else OnItemSelect?.Invoke(this, item, CurrentSelection);
        }

        internal void Draw()
        {
            const int x = 20, w = 430, rowH = 36;
            int y = 20;
            new ResRectangle(new Point(x, y), new Size(w, 80), Color.FromArgb(230, 30, 80, 160)).Draw();
            new ResText(Title, new Point(x + 16, y + 18), 1.1f, Color.White, EFont.ChaletComprimeCologne, ResText.Alignment.Left).Draw();
            y += 80;
            new ResRectangle(new Point(x, y), new Size(w, rowH), Color.FromArgb(240, 0, 0, 0)).Draw();
            new ResText(Subtitle ?? "", new Point(x + 10, y + 6), 0.6f, Color.FromArgb(120, 170, 255), EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false }.Draw();
            for (int i = 0; i < MenuItems.Count; i++)
            {
                y += rowH;
                bool sel = i == CurrentSelection;
                Color fg = sel ? Color.Black : Color.White;
                new ResRectangle(new Point(x, y), new Size(w, rowH), sel ? Color.FromArgb(230, 240, 240, 240) : Color.FromArgb(160, 0, 0, 0)).Draw();
                new ResText(MenuItems[i].Text, new Point(x + 10, y + 6), 0.6f, fg, EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false }.Draw();
                string v = MenuItems[i].Value;
                if (v != null) new ResText(v, new Point(x + w - 150, y + 6), 0.6f, fg, EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false }.Draw();
            }
            string desc = CurrentSelection < MenuItems.Count ? MenuItems[CurrentSelection].Description : null;
            if (string.IsNullOrEmpty(desc)) return;
            y += rowH + 4;
            new ResRectangle(new Point(x, y), new Size(w, rowH), Color.FromArgb(180, 0, 0, 0)).Draw();
            new ResText(desc, new Point(x + 10, y + 8), 0.5f, Color.White, EFont.ChaletLondon, ResText.Alignment.Left) { Outline = false }.Draw();
        }
    }

    public class MenuPool
    {
        private readonly List<UIMenu> _menus = new List<UIMenu>();

        public MenuPool()
        {
            Game.FrameRender += (s, e) => { foreach (UIMenu m in _menus.ToArray()) if (m.Visible) m.Draw(); };
        }

        public void Add(UIMenu menu) => _menus.Add(menu);

        public void ProcessMenus() { foreach (UIMenu m in _menus.ToArray()) if (m.Visible) m.ProcessControl(); }

        public bool IsAnyMenuOpen() => _menus.Exists(m => m.Visible);
    }
}
