// Stand-in for Unity's UnityEngine.UIElements (UI Toolkit): VisualTreeAsset read from standard UXML files
// (UI/<name>.uxml next to the program), UIDocument and PanelSettings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : Object
    {
        static readonly Dictionary<string, VisualTreeAsset> loaded = new Dictionary<string, VisualTreeAsset>();
        readonly XElement document;
        readonly string folder;

        VisualTreeAsset(XElement document, string folder)
        {
            this.document = document;
            this.folder = folder;
        }

        // Stand-in only: the view UI/<name>.uxml in the program's folder, or null when there is none.
        public static VisualTreeAsset Load(string name)
        {
            return LoadFile(Path.Combine(AppContext.BaseDirectory, "UI", name + ".uxml"));
        }

        static VisualTreeAsset LoadFile(string path)
        {
            path = Path.GetFullPath(path);
            VisualTreeAsset asset;
            if (!loaded.TryGetValue(path, out asset))
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                asset = new VisualTreeAsset(XDocument.Load(path).Root, Path.GetDirectoryName(path));
                asset.name = Path.GetFileNameWithoutExtension(path);
                loaded[path] = asset;
            }
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            return CloneTree();
        }

        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            var templates = new Dictionary<string, string>();
            foreach (XElement t in document.Elements().Where(e => e.Name.LocalName == "Template"))
            {
                templates[(string)t.Attribute("name") ?? ""] = (string)t.Attribute("src") ?? (string)t.Attribute("path") ?? "";
            }
            foreach (XElement child in document.Elements())
            {
                Build(child, target, templates);
            }
        }

        void Build(XElement x, VisualElement parent, Dictionary<string, string> templates)
        {
            string kind = x.Name.LocalName;
            // Style elements are skipped, so a stylesheet that a UXML file links is never loaded
            // in this stub, whereas Unity applies it to the cloned tree.
            if (kind == "Template" || kind == "Style" || kind == "AttributeOverrides")
            {
                return;
            }
            VisualElement e;
            if (kind == "Instance")
            {
                string src;
                templates.TryGetValue((string)x.Attribute("template") ?? "", out src);
                VisualTreeAsset template = src == null ? null : LoadFile(Path.Combine(folder, Path.GetFileName(src.Split('?')[0])));
                if (template == null)
                {
                    Debug.LogError("UXML: no template " + (string)x.Attribute("template") + " in " + name);
                    return;
                }
                e = template.CloneTree();
                foreach (XElement o in x.Elements().Where(o => o.Name.LocalName == "AttributeOverrides"))
                {
                    foreach (VisualElement target in e.Query(name: (string)o.Attribute("element-name")).ToList())
                    {
                        Apply(target, o);
                    }
                }
            }
            else
            {
                Type type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + kind);
                e = type != null && typeof(VisualElement).IsAssignableFrom(type) && !type.IsAbstract
                    ? (VisualElement)Activator.CreateInstance(type)
                    : new VisualElement();
            }
            Apply(e, x);
            parent.Add(e);
            foreach (XElement child in x.Elements())
            {
                Build(child, e, templates);
            }
        }

        static void Apply(VisualElement e, XElement x)
        {
            Func<string, string> a = n => (string)x.Attribute(n);
            if (a("name") != null && x.Name.LocalName != "AttributeOverrides")
            {
                e.name = a("name");
            }
            foreach (string c in (a("class") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                e.AddToClassList(c);
            }
            if (a("tooltip") != null)
            {
                e.tooltip = a("tooltip");
            }
            if (a("picking-mode") != null)
            {
                e.pickingMode = a("picking-mode") == "Ignore" ? PickingMode.Ignore : PickingMode.Position;
            }
            if (a("focusable") != null)
            {
                e.focusable = Bool(a("focusable"));
            }
            if (a("enabled") != null)
            {
                e.SetEnabled(Bool(a("enabled")));
            }
            if (a("style") != null)
            {
                ApplyStyle(e.style, a("style"));
            }
            string text = a("text");
            string label = a("label");
            string value = a("value");
            string choices = a("choices");
            List<string> choiceList = choices?.Split(',').Select(s => s.Trim()).ToList();
            if (text != null)
            {
                switch (e)
                {
                    case TextElement t: t.text = text; break;
                    case BaseBoolField b: b.text = text; break;
                    case Foldout f: f.text = text; break;
                    case GroupBox g: g.text = text; break;
                }
            }
            switch (e)
            {
                case TextField f:
                    if (label != null) f.label = label;
                    if (value != null || text != null) f.SetValueWithoutNotify(value ?? text);
                    if (a("password") != null || a("is-password-field") != null) f.isPasswordField = Bool(a("password") ?? a("is-password-field"));
                    break;
                case BaseBoolField b:
                    if (label != null) b.label = label;
                    if (value != null) b.SetValueWithoutNotify(Bool(value));
                    break;
                case Slider s:
                    if (label != null) s.label = label;
                    if (a("low-value") != null) s.lowValue = Float(a("low-value"));
                    if (a("high-value") != null) s.highValue = Float(a("high-value"));
                    if (value != null) s.SetValueWithoutNotify(Float(value));
                    break;
                case DropdownField d:
                    if (label != null) d.label = label;
                    if (choiceList != null) d.choices = choiceList;
                    if (value != null) d.SetValueWithoutNotify(value);
                    if (a("index") != null && int.TryParse(a("index"), out int index) && index >= 0 && index < d.choices.Count) d.SetValueWithoutNotify(d.choices[index]);
                    break;
                case RadioButtonGroup r:
                    if (label != null) r.label = label;
                    if (choiceList != null) r.choices = choiceList;
                    if (value != null) r.value = int.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case ProgressBar p:
                    if (a("title") != null) p.title = a("title");
                    if (a("low-value") != null) p.lowValue = Float(a("low-value"));
                    if (a("high-value") != null) p.highValue = Float(a("high-value"));
                    if (value != null) p.SetValueWithoutNotify(Float(value));
                    break;
                case Foldout f:
                    if (value != null) f.SetValueWithoutNotify(Bool(value));
                    break;
            }
        }

        static bool Bool(string s)
        {
            return s.Trim().ToLowerInvariant() == "true";
        }

        static float Float(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // Inline style: "display: none; visibility: hidden; width: 50%; height: 20px; opacity: 0.5".
        static void ApplyStyle(IStyle style, string text)
        {
            // Only display, visibility, opacity, width and height are read from an inline style
            // here, and any other property is dropped silently; Unity applies every USS property
            // written inline.
            foreach (string declaration in text.Split(';'))
            {
                string[] parts = declaration.Split(new[] { ':' }, 2);
                if (parts.Length != 2)
                {
                    continue;
                }
                string value = parts[1].Trim().ToLowerInvariant();
                switch (parts[0].Trim().ToLowerInvariant())
                {
                    case "display": style.display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "visibility": style.visibility = value == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    case "opacity": style.opacity = Float(value); break;
                    case "width": style.width = Length(value); break;
                    case "height": style.height = Length(value); break;
                }
            }
        }

        static StyleLength Length(string value)
        {
            if (value == "auto")
            {
                return StyleKeyword.Auto;
            }
            if (value.EndsWith("%"))
            {
                return new Length(Float(value.TrimEnd('%')), LengthUnit.Percent);
            }
            return new Length(Float(value.Replace("px", "")));
        }
    }

    public class PanelSettings : Object
    {
        public float scale = 1;
        public int targetDisplay;
    }

    // Builds its tree from visualTreeAsset when enabled (or first asked for it); disabling drops the tree,
    // and enabling again builds a fresh one, as Unity does.
    [DefaultExecutionOrder(-100)]
    public class UIDocument : MonoBehaviour
    {
        static readonly List<UIDocument> enabledDocuments = new List<UIDocument>();

        public VisualTreeAsset visualTreeAsset;
        public PanelSettings panelSettings;
        public float sortingOrder;

        VisualElement root;

        // The enabled documents, lowest sortingOrder (drawn first, below the others) first.
        internal static List<UIDocument> shown => enabledDocuments.OrderBy(d => d.sortingOrder).ToList();

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = new TemplateContainer { name = gameObject.name + "-container" };
                    visualTreeAsset?.CloneTree(root);
                    if (enabledDocuments.Contains(this))
                    {
                        root.document = this;
                    }
                }
                return root;
            }
        }

        void OnEnable()
        {
            if (!enabledDocuments.Contains(this))
            {
                enabledDocuments.Add(this);
            }
            rootVisualElement.document = this;
        }

        void OnDisable()
        {
            enabledDocuments.Remove(this);
            if (root != null)
            {
                root.document = null;
                root = null;
            }
        }
    }
}
