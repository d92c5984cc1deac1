// Stand-in for the Revit API's user-interface side (Autodesk.Revit.UI, Attributes) and for
// AdWindows' ComponentManager: what CyreTo calls, and what the host stand-in needs to start it.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum RegenerationOption { Manual }
    public enum TransactionMode { Manual }
    public enum JournalingMode { NoCommandData }

    public class RegenerationAttribute(RegenerationOption option) : Attribute
    {
        public RegenerationOption Option { get; } = option;
    }

    public class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode { get; } = mode;
    }

    public class JournalingAttribute(JournalingMode mode) : Attribute
    {
        public JournalingMode Mode { get; } = mode;
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The host stand-in has no main window of its own.</summary>
        public static IntPtr ApplicationWindow => IntPtr.Zero;
    }
}

namespace Autodesk.Revit.UI.Events
{
    // Present so the add-in's using directive resolves; the add-in uses nothing in it.
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Face }

    public class Selection
    {
        readonly Document document;

        public Selection(Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// Asks the user of the host for a face, as "element id:face index" on standard input, until
        /// one of the model is given; an empty answer or the end of input is Escape.
        /// </summary>
        public Reference PickObject(ObjectType objectType)
        {
            while (true)
            {
                Console.WriteLine("Revit: pick a face (element id:face index; empty line cancels)");
                string answer = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(answer)) throw new Exceptions.OperationCanceledException();
                try
                {
                    var reference = Reference.ParseFromStableRepresentation(document, answer.Trim());
                    if (document.GetElement(reference.ElementId)?.GetGeometryObjectFromReference(reference) is Face) return reference;
                }
                catch (FormatException) { }
                Console.WriteLine($"Revit: {answer} is no face of the model");
            }
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise only queues the handler: it runs when the host goes idle, as in Revit.</summary>
    public class ExternalEvent
    {
        static readonly List<ExternalEvent> raised = new();
        readonly IExternalEventHandler handler;

        ExternalEvent(IExternalEventHandler handler)
        {
            this.handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public void Raise()
        {
            if (!raised.Contains(this)) raised.Add(this);
        }

        /// <summary>Host side: runs the handlers raised so far, once each.</summary>
        public static void RunRaised(UIApplication app)
        {
            var events = raised.ToArray();
            raised.Clear();
            foreach (var e in events) e.handler.Execute(app);
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public ApplicationServices.Application Application => ActiveUIDocument.Document.Application;
        public UIDocument ActiveUIDocument { get; }
    }

    /// <summary>A message box for the user; here its title and text are printed.</summary>
    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction) => Console.WriteLine($"Revit: dialog {title}: {mainInstruction}");
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class ElementSet { }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public List<PushButtonData> Buttons { get; } = new();

        public void AddItem(PushButtonData item) => Buttons.Add(item);
    }

    public class UIControlledApplication
    {
        public List<RibbonPanel> Panels { get; } = new();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }
    }
}
