// Stand-in for Revit's API (the ribbon: tabs, panels and buttons, and TaskDialog). The ribbon is
// kept as data that the host prints; TaskDialog.Show prints its title and text to standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> abas = new Dictionary<string, List<RibbonPanel>>();
        private const string AbaSuplementos = "Suplementos";

        /// <summary>Stand-in only: the host makes one for the add-ins it loads.</summary>
        public UIControlledApplication() { }

        /// <summary>Stand-in only: the tabs and their panels, in creation order, for the host to print.</summary>
        public IReadOnlyDictionary<string, List<RibbonPanel>> Abas => abas;

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("O nome da aba é vazio.");
            if (abas.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"A aba '{tabName}' já existe.");
            abas[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels() => GetRibbonPanels(AbaSuplementos, true);
        public List<RibbonPanel> GetRibbonPanels(string tabName) => GetRibbonPanels(tabName, false);

        private List<RibbonPanel> GetRibbonPanels(string tabName, bool criar)
        {
            if (!abas.TryGetValue(tabName, out var l))
            {
                if (!criar) throw new Autodesk.Revit.Exceptions.ArgumentException($"A aba '{tabName}' não existe.");
                abas[tabName] = l = new List<RibbonPanel>();
            }
            return l.ToList();
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel(AbaSuplementos, panelName, true);
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => CreateRibbonPanel(tabName, panelName, false);

        private RibbonPanel CreateRibbonPanel(string tabName, string panelName, bool criar)
        {
            GetRibbonPanels(tabName, criar);
            var l = abas[tabName];
            if (l.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O painel '{panelName}' já existe na aba '{tabName}'.");
            var p = new RibbonPanel(panelName);
            l.Add(p);
            return p;
        }
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> itens = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; set; }
        public string Title { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itens.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException($"Já existe um item '{itemData.Name}' no painel.");
            // Only PushButtonData yields a typed button here; any other item data gives a plain
            // RibbonItem, whereas Revit returns the matching kind of item.
            RibbonItem item = itemData is PushButtonData pb ? new PushButton(pb) : new RibbonItem(itemData);
            itens.Add(item);
            return item;
        }

        /// <summary>
        /// Adds nothing in this stub; in Revit a separator appears between the panel's items.
        /// </summary>
        public void AddSeparator() { }
        public IList<RibbonItem> GetItems() => itens.ToList();
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public partial class RibbonItem
    {
        internal RibbonItem(RibbonItemData d) { Name = d.Name; ToolTip = d.ToolTip; LongDescription = d.LongDescription; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string ItemText { get; set; }
    }

    public partial class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData d) : base(d) { ItemText = d.Text; Image = d.Image; LargeImage = d.LargeImage; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData d) : base(d) { AssemblyName = d.AssemblyName; ClassName = d.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public partial class TaskDialog
    {
        /// <summary>Stand-in only: every dialog shown so far (title, text), for the host and tests to read.</summary>
        public static List<(string Titulo, string Texto)> Mostrados { get; } = new List<(string, string)>();

        /// <summary>
        /// Records and prints the dialog and always returns Close without waiting; Revit shows a
        /// modal dialog and returns the button the user chose.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            lock (Mostrados) Mostrados.Add((title, mainInstruction));
            Console.WriteLine($"[TaskDialog] {title}");
            Console.WriteLine(mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
}
