// Stand-in for the Revit API's model side (Autodesk.Revit.DB, ApplicationServices, Exceptions):
// an in-memory model with only the members that CyreTo and the host stand-in call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        // The asset library holds the one appearance asset that the add-in copies from.
        readonly List<Asset> appearanceAssets = [new Asset("Generic",
            new AssetPropertyDoubleArray4d("generic_diffuse"), new AssetPropertyDoubleArray4d("generic_bump_map"),
            new AssetPropertyDouble("generic_bump_amount"), new AssetPropertyDouble(Generic.GenericGlossiness))];

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        public IList<Asset> GetAssets(AssetType assetType) => appearanceAssets;

        internal void RaiseDocumentChanged(string transactionName) =>
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(transactionName));
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Thrown when the user cancels an interactive operation, as with Escape.</summary>
    public class OperationCanceledException : Exception { }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs(string transactionName) : EventArgs
    {
        public ICollection<string> GetTransactionNames() => [transactionName];
    }
}

namespace Autodesk.Revit.DB.Structure
{
    // Present so the add-in's using directive resolves; the add-in uses nothing in it.
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB
{
    public enum BuiltInParameter { ALL_MODEL_MANUFACTURER, ALL_MODEL_DESCRIPTION, ALL_MODEL_URL }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long id)
        {
            Value = id;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString();
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Parameter
    {
        string value;

        public bool HasValue => value != null;

        public string AsValueString() => value;

        /// <summary>
        /// This stub stores any string and reports success; Revit's Set refuses a read-only
        /// parameter or one that does not hold text.
        /// </summary>
        public bool Set(string value)
        {
            this.value = value;
            return true;
        }
    }

    public class Document
    {
        readonly Dictionary<long, Element> elements = new();
        readonly Dictionary<Face, ElementId> paintedFaces = new();
        long nextId = 1;

        public Document(ApplicationServices.Application application)
        {
            Application = application;
        }

        public ApplicationServices.Application Application { get; }

        internal IEnumerable<Element> Elements => elements.Values;

        /// <summary>Host side: puts a new element into the model and gives it an id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++);
            elements[element.Id.Value] = element;
            return element;
        }

        public Element GetElement(ElementId id) => elements.TryGetValue(id.Value, out var element) ? element : null;

        /// <summary>
        /// Only the element itself is removed here and nothing is returned; Revit's Delete also
        /// removes dependent elements and returns the ids it deleted.
        /// </summary>
        public void Delete(ElementId id) => elements.Remove(id.Value);

        /// <summary>
        /// The element id is ignored, so faces are keyed alone. No change here checks for a started
        /// transaction, whereas Revit throws when the model is changed outside one.
        /// </summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId) => paintedFaces[face] = materialId;

        public bool IsPainted(ElementId elementId, Face face) => paintedFaces.ContainsKey(face);

        public ElementId GetPaintedMaterial(ElementId elementId, Face face) =>
            paintedFaces.TryGetValue(face, out var materialId) ? materialId : ElementId.InvalidElementId;

        /// <summary>Returns what puts back the elements and painted faces the model holds now.</summary>
        internal Action Keep()
        {
            var keptElements = elements.ToList();
            var keptFaces = paintedFaces.ToList();
            return () =>
            {
                elements.Clear();
                foreach (var pair in keptElements) elements.Add(pair.Key, pair.Value);
                paintedFaces.Clear();
                foreach (var pair in keptFaces) paintedFaces.Add(pair.Key, pair.Value);
            };
        }
    }

    /// <summary>
    /// Model changes are made at once; committing tells the application's DocumentChanged, and a
    /// transaction disposed without Commit puts back the elements and painted faces it started with.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly Document document;
        readonly string name;
        Action rollBack;

        public Transaction(Document document, string name)
        {
            this.document = document;
            this.name = name;
        }

        /// <summary>
        /// Start and Commit return nothing in this stub; Revit's return a TransactionStatus.
        /// </summary>
        public void Start() => rollBack = document.Keep();

        public void Commit()
        {
            rollBack = null;
            document.Application.RaiseDocumentChanged(name);
        }

        public void Dispose() => rollBack?.Invoke();
    }

    public class Element
    {
        readonly Dictionary<BuiltInParameter, Parameter> parameters = new();
        readonly List<Face> faces = new();

        /// <summary>Host side: an element of the model with the given number of faces.</summary>
        public Element(string name = null, int faceCount = 0)
        {
            Name = name;
            for (int i = 0; i < faceCount; i++) faces.Add(new Face());
        }

        public ElementId Id { get; internal set; }
        public string Name { get; set; }

        /// <summary>
        /// Any built-in parameter is made on its first request here; Revit gives null for one the
        /// element does not have.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameters.TryGetValue(parameterId, out var parameter) ? parameter : parameters[parameterId] = new Parameter();

        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            reference.FaceIndex >= 0 && reference.FaceIndex < faces.Count ? faces[reference.FaceIndex] : null;
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(128, 128, 128);
        public int Transparency { get; set; }
        public int Smoothness { get; set; }
        public int Shininess { get; set; }
        public string MaterialClass { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

        /// <summary>As in Revit, a material's name must not be taken.</summary>
        public static ElementId Create(Document document, string name)
        {
            if (document.Elements.OfType<Material>().Any(m => m.Name == name)) throw new ArgumentException("The name is already in use.", nameof(name));
            return document.Add(new Material { Name = name }).Id;
        }
    }

    public class AppearanceAssetElement : Element
    {
        Asset renderingAsset;

        public Asset GetRenderingAsset() => renderingAsset;

        public void SetRenderingAsset(Asset asset) => renderingAsset = asset;

        public static AppearanceAssetElement Create(Document document, string name, Asset asset) =>
            document.Add(new AppearanceAssetElement { Name = name, renderingAsset = (Asset)asset.Copy() });
    }

    public class FillPatternElement : Element { }

    public abstract class GeometryObject { }

    public class Face : GeometryObject { }

    /// <summary>A face of an element; its stable representation is "element id:face index".</summary>
    public class Reference
    {
        public Reference(ElementId elementId, int faceIndex)
        {
            ElementId = elementId;
            FaceIndex = faceIndex;
        }

        public ElementId ElementId { get; }
        public int FaceIndex { get; }

        public string ConvertToStableRepresentation(Document document) => $"{ElementId}:{FaceIndex}";

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            string[] parts = representation.Split(':');
            return new Reference(new ElementId(long.Parse(parts[0])), int.Parse(parts[1]));
        }
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type type;

        public ElementClassFilter(Type type)
        {
            this.type = type;
        }

        public override bool PassesFilter(Element element) => type.IsInstanceOfType(element);
    }

    /// <summary>Filters the elements the document holds when it is made; each filter narrows it in place.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            // The collector can be enumerated with no filter here; Revit throws when a collector
            // without a filter is iterated.
            elements = document.Elements.ToList();
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            elements = elements.Where(filter.PassesFilter).ToList();
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
