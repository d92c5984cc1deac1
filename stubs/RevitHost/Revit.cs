// Stand-in for Revit itself, the program that is started. It opens a model with a few elements
// that have faces, loads the add-ins of a manifest, clicks their ribbon buttons, then takes each
// line of standard input as a message that the palette's page posts, and after each lets WinForms
// and Revit go idle, so raised external events run. End of input closes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.WinForms;

namespace RevitHost
{
    public class Revit
    {
        readonly UIControlledApplication controlledApplication = new();
        readonly List<IExternalApplication> addIns = new();
        readonly List<Element> modelElements = new();

        public Revit()
        {
            var document = new Document(new Autodesk.Revit.ApplicationServices.Application());
            foreach (var (name, faces) in new[] { ("Wall", 6), ("Floor", 6), ("Column", 4) })
            {
                var element = document.Add(new Element(name, faces));
                modelElements.Add(element);
                Console.WriteLine($"Revit: model element {element.Id} {name}, faces {element.Id}:0 to {element.Id}:{faces - 1}");
            }
            document.Application.DocumentChanged += (sender, e) =>
                Console.WriteLine("Revit: committed " + string.Join(", ", e.GetTransactionNames()));
            UIApplication = new UIApplication(new UIDocument(document));
        }

        public UIApplication UIApplication { get; }
        public Document Document => UIApplication.ActiveUIDocument.Document;
        public IEnumerable<PushButtonData> Buttons => controlledApplication.Panels.SelectMany(p => p.Buttons);

        /// <summary>Loads each application of the manifest from the assembly it names and starts it.</summary>
        public void LoadAddIns(string manifestPath)
        {
            foreach (var addIn in XDocument.Load(manifestPath).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Application"))
            {
                var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), (string)addIn.Element("Assembly")));
                var application = (IExternalApplication)assembly.CreateInstance((string)addIn.Element("FullClassName"));
                Console.WriteLine($"Revit: {addIn.Element("Name")?.Value} started: {application.OnStartup(controlledApplication)}");
                addIns.Add(application);
            }
        }

        public void Click(PushButtonData button)
        {
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            string message = "";
            Console.WriteLine($"Revit: {button.Text} clicked: {command.Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet())} {message}".TrimEnd());
            Idle();
        }

        /// <summary>Lets the message loop run, then runs the external events raised so far.</summary>
        public void Idle()
        {
            Application.DoEvents();
            ExternalEvent.RunRaised(UIApplication);
            Application.DoEvents();
        }

        /// <summary>The page of each open palette posts the message; then Revit goes idle.</summary>
        public void Post(string message)
        {
            var webViews = Application.OpenForms.Cast<Form>().SelectMany(f => f.Controls.OfType<WebView2>()).ToList();
            if (webViews.Count == 0) Console.WriteLine("Revit: no palette is open");
            foreach (var webView in webViews) webView.CoreWebView2.PostMessageFromPage(message);
            Idle();
        }

        public void Close()
        {
            foreach (var addIn in addIns) addIn.OnShutdown(controlledApplication);
            foreach (var element in modelElements)
                for (int i = 0; element.GetGeometryObjectFromReference(new Reference(element.Id, i)) is Face face; i++)
                    if (Document.IsPainted(element.Id, face))
                        Console.WriteLine($"Revit: face {element.Id}:{i} of the {element.Name} is painted with material {Document.GetPaintedMaterial(element.Id, face)}");
            Console.WriteLine("Revit: closed");
        }

        [STAThread]
        public static void Main(string[] args)
        {
            var revit = new Revit();
            revit.LoadAddIns(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyreTo.addin"));
            foreach (var button in revit.Buttons.ToList()) revit.Click(button);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    revit.Post(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Revit: the add-in failed: " + e.Message);
                }
            }
            revit.Close();
        }
    }
}
