// Stand-in for the Eto.Forms members CoRhino calls (the UI framework Rhino carries; no registry serves it here).
// Names and signatures follow the real API. Controls hold their values and raise their events; nothing is drawn.
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace Eto.Drawing
{
    public struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

namespace Eto.Forms
{
    using Eto.Drawing;

    public class Application
    {
        readonly ConcurrentQueue<Action> _queue = new();
        internal readonly List<UITimer> Timers = new();

        public Application() => Instance = this;

        public static Application? Instance { get; private set; }

        /// <summary>
        /// Queued actions run only when the host calls RunIteration, unlike Eto, where the
        /// platform's UI loop runs them without further calls.
        /// </summary>
        public void AsyncInvoke(Action action) => _queue.Enqueue(action);

        /// <summary>Opens a file or url with the system's default program; this host only reports it.</summary>
        public void Open(string url) => Console.WriteLine("Open: " + url);

        /// <summary>Runs the queued invocations and the timers that are due.</summary>
        public void RunIteration()
        {
            while (_queue.TryDequeue(out var action)) action();
            foreach (var timer in Timers.ToArray()) timer.TickIfDue();
        }
    }

    public class UITimer : IDisposable
    {
        DateTime _due;

        public double Interval { get; set; } = 1;
        public event EventHandler<EventArgs>? Elapsed;

        public void Start()
        {
            _due = DateTime.UtcNow.AddSeconds(Interval);
            if (!Application.Instance!.Timers.Contains(this)) Application.Instance.Timers.Add(this);
        }

        public void Stop() => Application.Instance?.Timers.Remove(this);

        public void Dispose() => Stop();

        /// <summary>
        /// Elapsed fires only from RunIteration, while Eto's UITimer is raised by the platform on
        /// the UI thread by itself.
        /// </summary>
        internal void TickIfDue()
        {
            if (DateTime.UtcNow < _due) return;
            _due = DateTime.UtcNow.AddSeconds(Interval);
            Elapsed?.Invoke(this, EventArgs.Empty);
        }
    }

    public enum Keys { None, Enter, Escape, Tab }

    public enum KeyEventType { KeyDown, KeyUp }

    public class KeyEventArgs : EventArgs
    {
        /// <summary>
        /// keyEventType and keyChar are dropped here, while Eto's KeyEventArgs keeps them as
        /// KeyEventType and KeyChar.
        /// </summary>
        public KeyEventArgs(Keys keyData, KeyEventType keyEventType, char? keyChar = null) { KeyData = keyData; }
        public Keys KeyData { get; }
        public Keys Key => KeyData;
        public bool Handled { get; set; }
    }

    public class Control : IDisposable
    {
        Size _size;

        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public event EventHandler<EventArgs>? SizeChanged;
        public event EventHandler<KeyEventArgs>? KeyDown;

        public Size Size
        {
            get => _size;
            set { _size = value; SizeChanged?.Invoke(this, EventArgs.Empty); }
        }

        public int Width => _size.Width;
        public int Height => _size.Height;

        /// <summary>What a person's key press does: raises KeyDown.</summary>
        internal void PressKey(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key, KeyEventType.KeyDown));

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

        protected virtual void Dispose(bool disposing) { }
    }

    public abstract class Container : Control
    {
        public abstract IEnumerable<Control> Controls { get; }
    }

    public class Panel : Container
    {
        public Control? Content { get; set; }
        public override IEnumerable<Control> Controls => Content == null ? Array.Empty<Control>() : new[] { Content };
    }

    public enum Orientation { Horizontal, Vertical }

    public class StackLayoutItem
    {
        public StackLayoutItem(Control? control, bool expand = false) { Control = control; Expand = expand; }
        public Control? Control { get; set; }
        public bool Expand { get; set; }
        public static implicit operator StackLayoutItem(Control control) => new(control);
    }

    public class StackLayout : Container
    {
        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public int Spacing { get; set; }
        public Collection<StackLayoutItem> Items { get; } = new();
        public override IEnumerable<Control> Controls => Items.Select(i => i.Control).OfType<Control>();
    }

    public class TabPage : Panel
    {
        public string Text { get; set; } = "";
    }

    public class TabControl : Container
    {
        int _selectedIndex = -1;

        public Collection<TabPage> Pages { get; } = new();
        public event EventHandler<EventArgs>? SelectedIndexChanged;
        public override IEnumerable<Control> Controls => Pages;

        public int SelectedIndex
        {
            get => Math.Min(_selectedIndex, Pages.Count - 1);
            set { _selectedIndex = value; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
        }

        public TabPage? SelectedPage
        {
            get => SelectedIndex >= 0 ? Pages[SelectedIndex] : null;
            set => SelectedIndex = value == null ? -1 : Pages.IndexOf(value);
        }
    }

    public class TextControl : Control
    {
        public virtual string Text { get; set; } = "";
    }

    public class Label : TextControl { }

    public class TextBox : TextControl
    {
        public string? PlaceholderText { get; set; }
    }

    public class TextArea : TextControl
    {
        public bool ReadOnly { get; set; }
        public bool Wrap { get; set; } = true;
        /// <summary>
        /// scrollToCursor is ignored since nothing is drawn; Eto scrolls the view to the end when
        /// it is true.
        /// </summary>
        public void Append(string text, bool scrollToCursor = false) => Text += text;
    }

    public class Button : TextControl
    {
        public event EventHandler<EventArgs>? Click;
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class CheckBox : TextControl
    {
        bool? _checked = false;

        public event EventHandler<EventArgs>? CheckedChanged;

        public bool? Checked
        {
            get => _checked;
            set { _checked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    public class ListItem
    {
        public string Text { get; set; } = "";
        public string Key { get; set; } = "";
    }

    public class ListItemCollection : Collection<ListItem>
    {
        public void Add(string text, string key) => Add(new ListItem { Text = text, Key = key });
    }

    public class ListBox : Control
    {
        int _selectedIndex = -1;

        public ListItemCollection Items { get; } = new();
        public event EventHandler<EventArgs>? SelectedIndexChanged;
        public string? SelectedKey
        {
            get => SelectedIndex >= 0 ? Items[SelectedIndex].Key : null;
            set => SelectedIndex = Items.Select(i => i.Key).ToList().IndexOf(value!);
        }

        public int SelectedIndex
        {
            get => _selectedIndex < Items.Count ? _selectedIndex : -1;
            set { _selectedIndex = value; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    public enum DialogResult { None, Ok, Cancel, Yes, No }

    public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }

    public enum MessageBoxType { Information, Warning, Error, Question }

    public enum MessageBoxDefaultButton { Default, OK, Yes, No, Cancel }

    public static class MessageBox
    {
        /// <summary>Prints the caption and text and answers with the default button.</summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons,
            MessageBoxType type = MessageBoxType.Information, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Default)
        {
            var answer = (buttons, defaultButton) switch
            {
                (_, MessageBoxDefaultButton.No) => DialogResult.No,
                (_, MessageBoxDefaultButton.Cancel) => DialogResult.Cancel,
                (MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel, _) => DialogResult.Yes,
                _ => DialogResult.Ok,
            };
            Console.WriteLine($"[{caption}] {text}\n  -> {answer}");
            return answer;
        }
    }
}
