// Stand-in for the screen, mouse and keyboard of Unity's player window: commands read from standard input,
// one a line, applied on the main thread by the frame loop (PlayerLoop calls Device.Tick every frame).
// Commands: show | click NAME | type NAME TEXT | key NAME KEY | hover NAME | leave NAME | blur NAME |
// select NAME VALUE | wait SECONDS | until TEXT [SECONDS] | send OBJECT MESSAGE [ARG] | mouse X Y |
// file PATH | scene | call TYPE METHOD | press NAME | release NAME (a mouse button held on NAME) | window (the
// window's state) | link URL (a deep link opened while the program runs) | quit. An element's background image shows as [image NAME] when its texture has a name. Each command is echoed as "> COMMAND"; the end of input acts as quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static class Device
    {
        const string EndOfInput = "\0";
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static Thread reader;
        static double waitUntil;
        static string untilText;
        static double untilDeadline;
        static VisualElement hovered;

        // Stand-in only: the path that the next file dialog (SFB) answers with; set by the `file` command.
        public static string NextFilePath;

        public static void Tick()
        {
            if (reader == null)
            {
                reader = new Thread(Read) { IsBackground = true, Name = "Device input" };
                reader.Start();
            }
            Scheduler.Tick();
            Layout();
            double now = clock.Elapsed.TotalSeconds;
            if (untilText != null)
            {
                if (Render().Contains(untilText))
                {
                    untilText = null;
                }
                else if (now >= untilDeadline)
                {
                    Console.WriteLine("until: timed out waiting for " + untilText);
                    untilText = null;
                }
                return;
            }
            if (now < waitUntil)
            {
                return;
            }
            string line;
            if (lines.TryDequeue(out line))
            {
                if (line == EndOfInput)
                {
                    Application.Quit();
                    return;
                }
                Console.WriteLine("> " + line);
                try
                {
                    Run(line.Trim());
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void Read()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    lines.Enqueue(line);
                }
            }
            lines.Enqueue(EndOfInput);
        }

        static void Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0].ToLowerInvariant();
            string name = words.Length > 1 ? words[1] : "";
            string rest = words.Length > 2 ? Unquote(words[2]) : "";
            switch (command)
            {
                case "show":
                    Console.Write(Render());
                    return;
                case "wait":
                    waitUntil = clock.Elapsed.TotalSeconds + Number(name);
                    return;
                case "until":
                    Until(line.Substring(words[0].Length).Trim());
                    return;
                case "quit":
                    Application.Quit();
                    return;
                case "file":
                    NextFilePath = Unquote(line.Substring(words[0].Length).Trim());
                    return;
                case "mouse":
                    Input.mousePosition = new Vector3(Number(name), Number(rest), 0);
                    return;
                case "send":
                    Send(name, rest);
                    return;
                case "call":
                    // A public static method of the program's that no screen reaches, called as code would call it.
                    System.Reflection.Assembly.GetEntryAssembly().GetType(name).GetMethod(rest).Invoke(null, null);
                    return;
                case "scene":
                    PrintScenes();
                    return;
                case "link":
                    ImaginationOverflow.UniversalDeepLinking.DeepLinkManager.Instance.Activate(Unquote(line.Substring(words[0].Length).Trim()));
                    return;
                case "window":
                    Console.WriteLine("Window " + global::Window.X + "," + global::Window.Y + " " + global::Window.Width + "x" + global::Window.Height
                        + " min " + global::Window.MinWidth + "x" + global::Window.MinHeight + (global::Window.Maximized ? " maximized" : "")
                        + (global::Window.Minimized ? " minimized" : "") + (global::Window.Borderless ? " borderless" : ""));
                    return;
            }
            VisualElement e = Find(name);
            if (e == null)
            {
                Console.WriteLine(command + ": no visible element " + name);
                return;
            }
            switch (command)
            {
                case "click":
                    Click(e);
                    break;
                case "press":
                    e.SendEvent(new MouseDownEvent { button = 0 });
                    break;
                case "release":
                    e.SendEvent(new MouseUpEvent { button = 0 });
                    break;
                case "type":
                    TypeText(e, rest);
                    break;
                case "key":
                    Key(e, rest);
                    break;
                case "hover":
                    Hover(e);
                    break;
                case "leave":
                    Leave(e);
                    break;
                case "blur":
                    Blur(TextFieldOf(e) ?? e);
                    break;
                case "select":
                    Select(e, rest);
                    break;
                default:
                    Console.WriteLine("unknown command: " + command);
                    break;
            }
        }

        static string Unquote(string s)
        {
            return s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\"") ? s.Substring(1, s.Length - 2) : s;
        }

        static float Number(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static void Until(string args)
        {
            double seconds = 10;
            int space = args.LastIndexOf(' ');
            if (space > 0 && double.TryParse(args.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double given))
            {
                seconds = given;
                args = args.Substring(0, space).Trim();
            }
            untilText = Unquote(args);
            untilDeadline = clock.Elapsed.TotalSeconds + seconds;
        }

        // `send OBJECT MESSAGE [ARG]`: an input action received as a message (On<MESSAGE>(InputValue)).
        // ARG is a number, "x,y" / "x,y,z", or true/false; without it the action is a press.
        static void Send(string objectName, string rest)
        {
            string[] words = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            GameObject target = GameObject.Find(objectName);
            if (target == null || words.Length == 0)
            {
                Console.WriteLine("send: no object " + objectName);
                return;
            }
            object value = 1f;
            if (words.Length > 1)
            {
                string arg = words[1].ToLowerInvariant();
                float[] n = arg == "true" || arg == "false" ? null : words[1].Split(',').Select(Number).ToArray();
                value = arg == "true" ? 1f : arg == "false" ? 0f
                    : n.Length == 1 ? (object)n[0] : n.Length == 2 ? new Vector2(n[0], n[1]) : (object)new Vector3(n[0], n[1], n[2]);
            }
            target.SendMessage("On" + words[0], new InputSystem.InputValue(value), SendMessageOptions.DontRequireReceiver);
        }

        // `scene`: each loaded scene (the active one marked) with its active objects and their positions.
        static void PrintScenes()
        {
            SceneManagement.Scene active = SceneManagement.SceneManager.GetActiveScene();
            foreach (SceneManagement.Scene s in SceneManagement.SceneManager.GetAllScenes())
            {
                Console.WriteLine("Scene " + s.name + (s == active ? " (active)" : ""));
                foreach (GameObject g in s.GetRootGameObjects())
                {
                    PrintObject(g.transform, 1);
                }
            }
        }

        static void PrintObject(Transform t, int depth)
        {
            if (!t.gameObject.activeInHierarchy)
            {
                return;
            }
            Console.WriteLine(new string(' ', depth * 2) + t.gameObject.name + " " + t.position);
            for (int i = 0; i < t.childCount; i++)
            {
                PrintObject(t.GetChild(i), depth + 1);
            }
        }

        // ----- what is on screen -----

        // A shown document's root fills the window (in panel units); a change of size sends GeometryChangedEvent.
        static void Layout()
        {
            foreach (UIDocument d in UIDocument.shown)
            {
                float scale = d.panelSettings != null && d.panelSettings.scale > 0 ? d.panelSettings.scale : 1;
                var rect = new Rect(0, 0, UnityEngine.Screen.width / scale, UnityEngine.Screen.height / scale);
                VisualElement root = d.rootVisualElement;
                Rect old = root.layout;
                if (old.width != rect.width || old.height != rect.height)
                {
                    root.layout = rect;
                    root.SendEvent(new GeometryChangedEvent { oldRect = old, newRect = rect });
                }
            }
        }

        static bool Hidden(VisualElement e, bool parentHidden)
        {
            StyleEnum<Visibility> v = e.style.visibility;
            // Only the element's inline style is read, so a visibility set by a USS stylesheet or
            // class has no effect here. Unity's resolved style also applies stylesheet rules.
            return v.keyword == StyleKeyword.Undefined ? v.value == Visibility.Hidden : parentHidden;
        }

        static bool NotDisplayed(VisualElement e)
        {
            StyleEnum<DisplayStyle> d = e.style.display;
            // As with visibility, only an inline display of None removes an element and its
            // subtree from the listing. Unity also applies display values set by stylesheets.
            return d.keyword == StyleKeyword.Undefined && d.value == DisplayStyle.None;
        }

        static IEnumerable<UIDocument> Documents()
        {
            return UIDocument.shown.Where(d => d.panelSettings == null || d.panelSettings.targetDisplay == 0);
        }

        // Every enabled document's visible elements, one a line, indented by nesting.
        static string Render()
        {
            var text = new StringBuilder();
            foreach (UIDocument d in Documents())
            {
                VisualElement root = d.rootVisualElement;
                if (NotDisplayed(root) || Hidden(root, false))
                {
                    continue;
                }
                text.Append("UIDocument #").Append(d.gameObject.name).Append('\n');
                foreach (VisualElement child in root.hierarchy)
                {
                    Print(child, 1, false, text);
                }
            }
            // A web view (the web view plug-in's stand-in) shows the page it was given: its URL or HTML.
            foreach (Vuplex.WebView.CanvasWebViewPrefab w in Object.FindObjectsOfType<Vuplex.WebView.CanvasWebViewPrefab>())
            {
                text.Append("WebView #").Append(w.transform.parent != null ? w.transform.parent.name : w.name)
                    .Append(" \"").Append(w.WebView.Url ?? w.WebView.Html).Append("\"\n");
            }
            return text.ToString();
        }

        static void Print(VisualElement e, int depth, bool parentHidden, StringBuilder text)
        {
            if (NotDisplayed(e))
            {
                return;
            }
            bool hidden = Hidden(e, parentHidden);
            if (!hidden && !e.isInternal)
            {
                text.Append(' ', depth * 2).Append(Describe(e)).Append('\n');
            }
            int childDepth = hidden || e.isInternal ? depth : depth + 1;
            foreach (VisualElement child in e.hierarchy)
            {
                Print(child, childDepth, hidden, text);
            }
        }

        static string Describe(VisualElement e)
        {
            var s = new StringBuilder(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name))
            {
                s.Append(" #").Append(e.name);
            }
            string classes = string.Concat(e.GetClasses().Where(c => !c.StartsWith("unity-")).Select(c => "." + c));
            if (classes.Length > 0)
            {
                s.Append(' ').Append(classes);
            }
            string caption = null;
            object value = null;
            switch (e)
            {
                case TextElement t: caption = t.text; break;
                case TextField f: caption = f.label; value = "\"" + (f.isPasswordField ? new string('*', f.value.Length) : f.value) + "\""; break;
                case BaseBoolField b: caption = string.IsNullOrEmpty(b.label) ? b.text : b.label; value = b.value; break;
                case Slider sl: caption = sl.label; value = sl.value; break;
                case DropdownField dd: caption = dd.label; value = dd.value; break;
                case RadioButtonGroup g: caption = g.label; value = g.value; break;
                case ProgressBar p: caption = p.title; value = p.value; break;
                case Foldout fo: caption = fo.text; value = fo.value; break;
                case GroupBox gb: caption = gb.text; break;
            }
            if (!string.IsNullOrEmpty(caption))
            {
                s.Append(" \"").Append(caption).Append('"');
            }
            if (value != null)
            {
                s.Append(" = ").Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            if (!e.enabledSelf)
            {
                s.Append(" [disabled]");
            }
            Texture2D image = e.style.backgroundImage.texture;
            if (image != null && !string.IsNullOrEmpty(image.name))
            {
                s.Append(" [image ").Append(image.name).Append(']');
            }
            return s.ToString();
        }

        // The first visible element with that name, in the topmost document first.
        static VisualElement Find(string name)
        {
            foreach (UIDocument d in Documents().Reverse())
            {
                VisualElement root = d.rootVisualElement;
                VisualElement found = NotDisplayed(root) ? null : Find(root, name, Hidden(root, false));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        static VisualElement Find(VisualElement e, string name, bool parentHidden)
        {
            if (NotDisplayed(e))
            {
                return null;
            }
            bool hidden = Hidden(e, parentHidden);
            if (!hidden && e.name == name)
            {
                return e;
            }
            foreach (VisualElement child in e.hierarchy)
            {
                VisualElement found = Find(child, name, hidden);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // ----- actions -----

        static bool Usable(VisualElement e, string command)
        {
            if (!e.enabledInHierarchy)
            {
                Console.WriteLine(command + ": " + e.name + " is disabled");
                return false;
            }
            return true;
        }

        static void FocusOn(VisualElement e)
        {
            VisualElement f = e;
            while (f != null && !f.focusable)
            {
                f = f.parent;
            }
            if (f != null)
            {
                f.Focus();
            }
            else
            {
                FocusController.shared.SetFocus(null);
            }
        }

        static void Click(VisualElement e)
        {
            if (!Usable(e, "click"))
            {
                return;
            }
            // Only MouseDownEvent and MouseUpEvent are sent around the click. Unity also sends
            // PointerDownEvent and PointerUpEvent for a real click.
            e.SendEvent(new MouseDownEvent { button = 0 });
            FocusOn(e);
            e.SendEvent(new MouseUpEvent { button = 0 });
            for (VisualElement c = e; c != null; c = c.parent)
            {
                switch (c)
                {
                    case Button b:
                        b.Click();
                        return;
                    case RadioButton r:
                        r.value = true;
                        return;
                    case Toggle t:
                        t.value = !t.value;
                        return;
                    case Foldout f:
                        f.header.value = !f.header.value;
                        return;
                }
            }
        }

        static TextField TextFieldOf(VisualElement e)
        {
            return e as TextField ?? e.Q<TextField>();
        }

        static void TypeText(VisualElement e, string text)
        {
            TextField field = TextFieldOf(e);
            if (field == null)
            {
                Console.WriteLine("type: no text field in " + e.name);
                return;
            }
            if (!Usable(field, "type"))
            {
                return;
            }
            field.Focus();
            foreach (char c in text)
            {
                field.SendEvent(new KeyDownEvent { character = c });
            }
            field.value = text;
        }

        static void Key(VisualElement e, string key)
        {
            VisualElement target = TextFieldOf(e) ?? e;
            KeyCode code;
            if (!Enum.TryParse(key, true, out code))
            {
                Console.WriteLine("key: unknown key " + key);
                return;
            }
            if (!Usable(target, "key"))
            {
                return;
            }
            FocusOn(target);
            char character = code == KeyCode.Return ? '\n' : code == KeyCode.Tab ? '\t' : '\0';
            target.SendEvent(new KeyDownEvent { keyCode = code, character = character });
        }

        static void Hover(VisualElement e)
        {
            if (hovered != null && hovered != e)
            {
                Leave(hovered);
            }
            hovered = e;
            // Only MouseOverEvent is sent here, and MouseOutEvent on leaving. Unity also sends
            // enter and leave events, such as MouseEnterEvent and PointerEnterEvent, when the
            // pointer moves onto or off an element.
            e.SendEvent(new MouseOverEvent());
        }

        static void Leave(VisualElement e)
        {
            if (hovered == e)
            {
                hovered = null;
            }
            e.SendEvent(new MouseOutEvent());
        }

        static void Blur(VisualElement e)
        {
            if (FocusController.shared.focusedElement == e)
            {
                FocusController.shared.SetFocus(null);
                return;
            }
            // When the element does not have focus, FocusOutEvent and BlurEvent are still sent to
            // it. Unity sends these events only to an element that is actually losing focus.
            e.SendEvent(new FocusOutEvent());
            e.SendEvent(new BlurEvent());
        }

        // `select NAME VALUE`: a dropdown or radio group by choice text (or index), a slider by number,
        // a toggle by true/false, a text field by its new text.
        static void Select(VisualElement e, string value)
        {
            if (!Usable(e, "select"))
            {
                return;
            }
            int index;
            bool isIndex = int.TryParse(value, out index);
            switch (e)
            {
                case DropdownField d:
                    if (d.choices.Contains(value))
                    {
                        d.value = value;
                    }
                    else if (isIndex && index >= 0 && index < d.choices.Count)
                    {
                        d.index = index;
                    }
                    else
                    {
                        Console.WriteLine("select: no choice " + value + " in " + e.name);
                    }
                    return;
                case RadioButtonGroup g:
                    List<RadioButton> radios = g.radioButtons;
                    int at = radios.FindIndex(r => r.name == value || r.text == value || r.label == value);
                    if (at < 0 && isIndex && index >= 0 && index < radios.Count)
                    {
                        at = index;
                    }
                    if (at < 0)
                    {
                        Console.WriteLine("select: no choice " + value + " in " + e.name);
                        return;
                    }
                    radios[at].value = true;
                    return;
                case Slider s:
                    s.value = Number(value);
                    return;
                case RadioButton r:
                    r.value = true;
                    return;
                case Toggle t:
                    t.value = bool.Parse(value);
                    return;
                case Foldout f:
                    f.value = bool.Parse(value);
                    return;
                case TextField tf:
                    tf.value = value;
                    return;
            }
            Console.WriteLine("select: " + e.name + " is not a choice");
        }
    }
}
