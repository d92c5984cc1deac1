/*
 * Hosts a web page in a WebView2 window that stays above Revit and links it to the active
 * document. Materials whose manufacturer matches a filter are grouped into a folder tree and
 * pushed to the page after it loads, on every document change and on request, together with every
 * texture file. Each JSON message from the page is tested against every message type and may
 * resize the window, start or stop face picking, or queue painting, creation or deletion of
 * materials. Model changes go through ExternalEvent handlers: arguments are stored on a handler
 * before Raise, and Revit runs it later in its API context.
 */
using WinFormsLib = System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.DB.Events;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using Autodesk.Windows;
using System.Linq;
using System.IO;

namespace CyreTo
{
    /// <summary>
    /// Holds one handler and one ExternalEvent per model operation, and reuses each handler
    /// instance for every request of its kind.
    /// </summary>
    public class Form1 : WinFormsLib.Form
    {
        readonly UIApplication UIApp;
        readonly Document Doc;
        readonly PickFaceHandler pickFaceHandler = new PickFaceHandler();
        readonly PaintFaceHandler paintFaceHandler = new PaintFaceHandler();
        readonly CreateMaterialHandler createMaterialHandler = new CreateMaterialHandler();
        readonly DeleteMaterialHandler deleteMaterialHandler = new DeleteMaterialHandler();
        readonly ExternalEvent pickFaceEvent;
        readonly ExternalEvent paintFaceEvent;
        readonly ExternalEvent createMaterialEvent;
        readonly ExternalEvent deleteMaterialEvent;
        /// <summary>
        /// Also used when reading messages, so incoming keys must be camel-case, for example name
        /// and color inside the surfaces of a createMaterials message.
        /// </summary>
        readonly JsonSerializerOptions jsonSerializerOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        public Form1(UIApplication app)
        {
            UIApp = app;
            pickFaceEvent = ExternalEvent.Create(pickFaceHandler);
            paintFaceEvent = ExternalEvent.Create(paintFaceHandler);
            createMaterialEvent = ExternalEvent.Create(createMaterialHandler);
            deleteMaterialEvent = ExternalEvent.Create(deleteMaterialHandler);

            // The destroy handler gets the same DocumentChanged callback that is subscribed below,
            // and its event is raised when the window handle is destroyed, so that work is queued
            // into Revit's API context.
            var onDestroyHandler = new OnDestroyHandler(Application_DocumentChanged);
            var onDestroyEvent = ExternalEvent.Create(onDestroyHandler);

            // Doc is fixed to the document that is active at construction, and every collector and
            // reference parse below uses it.
            Doc = app.ActiveUIDocument.Document;
            // Keeps the palette above Revit's main window, which takes focus while painting.
            TopMost = true;
            InitializeComponent();
            // Not awaited, so the constructor returns before WebView2 is ready; OnMaterialsChanged
            // calls made before then fail inside its try block and are only logged.
            InitializeAsync();
            this.HandleDestroyed += (sender, e) =>
            {
                onDestroyEvent.Raise();
            };

            // start listening for changes in materials in project and relay them to webView2
            UIApp.Application.DocumentChanged += Application_DocumentChanged;
        }

        async void InitializeAsync()
        {
            // The browser profile lives under the user's AppData folder, so page storage persists
            // between sessions.
            var environment = await CoreWebView2Environment.CreateAsync(null, Helpers.AppDataResourcePath("Webvew2 Data"));
            await webView.EnsureCoreWebView2Async(environment);
            // CoreWebView2 exists only once EnsureCoreWebView2Async has completed, so the message
            // handler can be attached no earlier than here.
            webView.CoreWebView2.WebMessageReceived += WebMessageReceived;
            var indexHtmlPath = Helpers.ResourcePath(Path.Combine("Web", "index.html"));
            webView.Source = new Uri("file:///" + indexHtmlPath, UriKind.Absolute);
            // Materials and textures are pushed only after navigation, because ValdalorEvents
            // exists only once the page has loaded.
            webView.NavigationCompleted += WebView_NavigationCompleted;
        }

        /// <summary>
        /// Runs for any change in any open document, ignores the arguments and rebuilds the whole
        /// material tree each time.
        /// </summary>
        public void Application_DocumentChanged(object? sender, DocumentChangedEventArgs e)
        {

            OnMaterialsChanged();

        }

        private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            OnMaterialsChanged();
            NotifyTexturesChanged();
        }

        /// <summary>
        /// Handle of Revit's main window, given focus before picking and before the synthesized key
        /// input.
        /// </summary>
        public static IntPtr RevitWindowPtr
        {
            get => ComponentManager.ApplicationWindow;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

        /// <summary>
        /// Mirrors the picking state shown by the page; only OnIsPaintingChanged writes it.
        /// </summary>
        bool isPainting = false;

        /// <summary>
        /// Also handed to the pick handler as a callback; bool.ToString gives True or False, so the
        /// value is lower-cased to form a valid JavaScript literal.
        /// </summary>
        private void OnIsPaintingChanged(bool _isPainting)
        {
            isPainting = _isPainting;
            webView.CoreWebView2.ExecuteScriptAsync($"ValdalorEvents.onIsPainting({isPainting.ToString().ToLower()})");
        }

        /// <summary>
        /// Builds a tree from materials whose manufacturer contains "valdalor" in any case and
        /// sends it to the page. Exceptions are only logged, so the page keeps its last tree.
        /// </summary>
        private void OnMaterialsChanged()
        {
            // The collector and the query below are lazy, so nothing is read until folders.ToList
            // runs inside the try.
            var materialsCollector = new FilteredElementCollector(Doc).WherePasses(new ElementClassFilter(typeof(Material)));

            try
            {
                // The ChunkWhile predicate compares each material, sorted by description, with the
                // previous one. For sorted descriptions A, A/B, C, A/B starts with A so the
                // predicate holds, while C does not start with A/B so it fails. Each resulting
                // list becomes a folder named after its first member's description.
                IEnumerable<MaterialTreeFolder> folders = materialsCollector.Cast<Material>()
                    .Where((Material material) =>
                    {
                        var mfgParam = material.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER);
                        return mfgParam != null && mfgParam.HasValue && mfgParam.AsValueString().ToLower().Contains("valdalor");
                    })
                    .OrderBy(m => m.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsValueString())
                    .ChunkWhile((prev, curr) => curr.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsValueString()
                    .StartsWith(prev.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsValueString()))
                    .Select((List<Material> materials) =>
                    {
                        // Id carries the Revit element id as text, which delete and paint requests
                        // send back; every material gets the same fixed Product values.
                        List<SurfaceWithId> valdalorMaterials = materials
                        .Select((Material material) => new SurfaceWithId
                        {
                            Id = material.Id.ToString(),
                            Name = material.Name,
                            Color = new Color() { Red = material.Color.Red, Green = material.Color.Green, Blue = material.Color.Blue },
                            Path = material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsValueString(),
                            Product = new Product() { Ambient = 86, Diffuse = 81, Shine = 2800, Specular = 9 },
                            Texture = ExtractTextureFromMaterial(material)
                        })
                        .ToList();

                        return new MaterialTreeFolder
                        {
                            Path = materials[0].get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsValueString(),
                            Surfaces = valdalorMaterials,
                            Folders = []
                        };
                    });

                // The root folder has no surfaces and one child folder per group; if no material
                // matches, its folder list is empty.
                var json = JsonSerializer.Serialize(new MaterialTreeFolder
                {
                    Path = "Valdalor",
                    Surfaces = [],
                    Folders = folders.ToList()
                }, jsonSerializerOptions);

                // The tree JSON is serialized a second time so that it becomes a quoted, escaped
                // JavaScript string literal, which the page must parse itself.
                webView.CoreWebView2.ExecuteScriptAsync($"ValdalorEvents.onMaterialsModified({JsonSerializer.Serialize(json)})");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        /// <summary>
        /// Returns null when the material has no bump-map bitmap or when its file is not listed in
        /// the matching textures.json.
        /// </summary>
        Texture? ExtractTextureFromMaterial(Material material)
        {
            // A missing or non-appearance element and every missing link in the chain below all
            // lead to a null result.
            var appearanceAssetElement = Doc.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;

            // Get the UnifiedBitmap asset connected to the material
            if (appearanceAssetElement?.GetRenderingAsset()?.FindByName("generic_bump_map") is not AssetPropertyDoubleArray4d bumpMap
                || bumpMap.GetSingleConnectedAsset()?.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)
                is not AssetPropertyString bitmapProperty
                || string.IsNullOrEmpty(bitmapProperty.Value))
            {
                return null;
            }

            var imagePath = bitmapProperty.Value;
            var imageFilename = Path.GetFileName(imagePath);
            // A bitmap counts as custom only when its path starts with the user texture folder
            // exactly as written; any other location is looked up in the standard library.
            var isInUserDirectory = imagePath.StartsWith(Helpers.UserTexturesPath);

            // textures.json is read from disk again for every material that has a bump-map bitmap.
            var textures = TextureHandler.ReadMetadata(isInUserDirectory ? Helpers.UserTexturesPath : Helpers.StandardTexturesPath);

            // The lookup uses the file name only, so the folder part of the bitmap path matters
            // only for choosing the library.
            if (!textures.TryGetValue(imageFilename, out TextureMetadata? metadata))
            {
                return null;
            }

            return new Texture
            {
                FileName = imageFilename,
                IsCustom = isInUserDirectory,
                Metadata = metadata
            };
        }

        private void NotifyTexturesChanged()
        {
            try
            {
                // Reads and Base64-encodes every file of both libraries on each call.
                var json = JsonSerializer.Serialize(TextureHandler.GetAllTextures(), jsonSerializerOptions);
                webView.CoreWebView2.ExecuteScriptAsync($"ValdalorEvents.onAvailableTexturesModified({JsonSerializer.Serialize(json)})");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Every message is deserialized once per message type, and each type checks only its own
        /// key. An object with several keys therefore triggers several actions in the order below,
        /// and a key whose value is null triggers nothing.
        /// </summary>
        private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            string json = args.TryGetWebMessageAsString();
            ResizeMessage? resizeMessage = JsonSerializer.Deserialize<ResizeMessage>(json, this.jsonSerializerOptions);

            if (resizeMessage != null && resizeMessage.resize != null)
            {
                using (System.Drawing.Graphics g = this.CreateGraphics())
                {
                    // 96 DPI is 100% scaling; for example, 144 DPI gives a factor of 1.5.
                    float dpiScalingFactor = g.DpiX / 96f;

                    // Compute what the height and width of the application should be, such the internal controls match the web page size
                    System.Drawing.Size internalControlsSize = new((int)(this.webView.Size.Width / dpiScalingFactor), (int)(this.webView.Size.Height / dpiScalingFactor));
                    System.Drawing.Size outerWindowSize = new((int)(this.Size.Width / dpiScalingFactor), (int)(this.Size.Height / dpiScalingFactor));

                    System.Drawing.Size sizeDelta = new(outerWindowSize.Width - internalControlsSize.Width, outerWindowSize.Height - internalControlsSize.Height);
                    // The delta is the window frame around the web view, so adding it sizes the
                    // web view itself to the request. Example with factor 1.5: a web view of
                    // 1500×900 in a 1530×960 form gives 1000×600 and 1020×640, so the delta is
                    // 20×40. A request of 800×500 then sets Width to (800+20+1)×1.5 = 1231 and
                    // Height to (500+40+1)×1.5 = 811 after truncation.
                    this.Width = (int)((resizeMessage.resize.width + sizeDelta.Width + 1) * dpiScalingFactor);
                    this.Height = (int)((resizeMessage.resize.height + sizeDelta.Height + 1) * dpiScalingFactor);
                }
            }

            DeleteMaterialMessage? deleteMaterialMessage = JsonSerializer.Deserialize<DeleteMaterialMessage>(json, jsonSerializerOptions);
            if (deleteMaterialMessage is not null && deleteMaterialMessage.deleteMaterial is not null)
            {
                var materialsCollector = new FilteredElementCollector(Doc).WherePasses(new ElementClassFilter(typeof(Material)));
                // Matches on the id text the page received in the tree; when nothing matches,
                // nothing is queued.
                Material? material = materialsCollector.Cast<Material>().Where((Material m) => m.Id.ToString().Equals(deleteMaterialMessage.deleteMaterial.materialId)).FirstOrDefault();
                if (material is not null)
                {
                    // Raise only queues the handler, so the deletion happens after this method has
                    // returned.
                    deleteMaterialHandler.Constructor(material);
                    deleteMaterialEvent.Raise();
                }
            }

            EndPaintMessage? endPaintMessage = JsonSerializer.Deserialize<EndPaintMessage>(json, jsonSerializerOptions);
            if (endPaintMessage != null && endPaintMessage.endPaint != null)
            {
                // Revit has to be in the foreground to receive the synthesized key; the second
                // call sets the key-up flag so the key is not left pressed.
                SetForegroundWindow(RevitWindowPtr);
                keybd_event(0x1B, 0, 0, 0);
                keybd_event(0x1B, 0, 0x0002, 0);
                // The page is told right away that painting stopped, without waiting for Revit.
                OnIsPaintingChanged(false);
            }

            BeginPaintMessage? beginPaintMessage = JsonSerializer.Deserialize<BeginPaintMessage>(json, jsonSerializerOptions);
            if (beginPaintMessage != null && beginPaintMessage.beginPaint != null)
            {
                // Focus moves to Revit before picking is queued, and the page is told that
                // painting started before the pick handler runs.
                SetForegroundWindow(RevitWindowPtr);
                pickFaceHandler.Constructor(webView, OnIsPaintingChanged);
                pickFaceEvent.Raise();
                OnIsPaintingChanged(true);
            }

            PaintElementMessage? paintElementMessage = JsonSerializer.Deserialize<PaintElementMessage>(json, jsonSerializerOptions);
            if (paintElementMessage != null && paintElementMessage.paintElement != null)
            {
                // faceRepresentation must be a stable reference string valid in Doc, and
                // materialId must parse as a long; a face is painted only when the referenced
                // geometry is a Face.
                var reference = Reference.ParseFromStableRepresentation(Doc, paintElementMessage.paintElement.faceRepresentation);
                var face = Doc.GetElement(reference.ElementId).GetGeometryObjectFromReference(reference) as Face;
                if (face != null)
                {
                    paintFaceHandler.Constructor(reference, face, new ElementId(long.Parse(paintElementMessage.paintElement.materialId)));
                    paintFaceEvent.Raise();
                }
            }

            CreateMaterialsMessage? createMaterialsMessage = JsonSerializer.Deserialize<CreateMaterialsMessage>(json, jsonSerializerOptions);
            if (createMaterialsMessage != null && createMaterialsMessage.createMaterials != null)
            {
                // The whole message is handed over; any surface missing a JsonRequired member
                // already made the deserialization above throw.
                createMaterialHandler.Constructor(createMaterialsMessage);
                createMaterialEvent.Raise();
            }

            CloseMessage? closeMessage = JsonSerializer.Deserialize<CloseMessage>(json, jsonSerializerOptions);
            if (closeMessage != null && closeMessage.close != null)
            {
                // Closing destroys the handle, which raises the destroy event set up in the
                // constructor.
                this.Close();
            }

            // Uses default options, but the key getMaterials equals the property name, so it still
            // binds.
            GetMaterialsMessage? getMaterialsMessage = JsonSerializer.Deserialize<GetMaterialsMessage>(json);
            if (getMaterialsMessage != null && getMaterialsMessage.getMaterials != null)
            {
                OnMaterialsChanged();
            }

            // Files are written to the user folder first, and then every texture is sent again so
            // the page sees the addition.
            AddTextureMessage? addTextureMessage = JsonSerializer.Deserialize<AddTextureMessage>(json, jsonSerializerOptions);
            if (addTextureMessage != null && addTextureMessage.addTexture != null)
            {
                TextureHandler.AddTexture(addTextureMessage.addTexture);
                NotifyTexturesChanged();
            }

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)webView).BeginInit();
            SuspendLayout();
            // 
            // webView
            // 
            webView.AllowExternalDrop = true;
            webView.CreationProperties = null;
            webView.DefaultBackgroundColor = System.Drawing.Color.White;
            webView.Dock = WinFormsLib.DockStyle.Fill;
            webView.Location = new System.Drawing.Point(0, 0);
            webView.Margin = new WinFormsLib.Padding(2, 1, 2, 1);
            webView.Name = "webView";
            webView.Size = new System.Drawing.Size(1084, 961);
            webView.TabIndex = 0;
            webView.ZoomFactor = 1D;
            // 
            // Form1
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = WinFormsLib.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1084, 961);
            Controls.Add(webView);
            Margin = new WinFormsLib.Padding(2, 1, 2, 1);
            Name = "Form1";
            Text = "Valdalor Colour Palette";
            Icon = new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().Location + "..\\..\\valdalor.ico");
            ((System.ComponentModel.ISupportInitialize)webView).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private System.ComponentModel.IContainer components;
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
    }

    /// <summary>
    /// Node of the tree sent to the page, serialized as path, surfaces and folders.
    /// </summary>
    public class MaterialTreeFolder
    {
        public string Path { get; set; }
        public List<SurfaceWithId> Surfaces { get; set; }
        public List<MaterialTreeFolder> Folders { get; set; }
    }

    /// <summary>
    /// A surface plus its Revit element id as text, which delete and paint requests use to find the
    /// material.
    /// </summary>
    public class SurfaceWithId : Surface
    {
        public string Id { get; set; }

    }

    /// <summary>
    /// Each message class wraps one nullable property named after its message key, for example
    /// {"deleteMaterial":{"materialId":"123"}}.
    /// </summary>
    class DeleteMaterialMessage
    {
        public DeleteMaterial? deleteMaterial { get; set; }

        public class DeleteMaterial
        {
            public string materialId { get; set; }
        }
    }

    /// <summary>
    /// width and height give the wanted web view size in 96-DPI units.
    /// </summary>
    public class ResizeMessage
    {
        public Resize? resize { get; set; }

        public class Resize
        {
            public int width { get; set; }

            public int height { get; set; }
        }
    }

    public class BeginPaintMessage
    {
        public BeginPaint? beginPaint { get; set; }

        public class BeginPaint
        {
            public string materialId { get; set; }
        }
    }

    public class EndPaintMessage
    {
        /// <summary>
        /// Presence marker: {"endPaint":{}} triggers the action, while {"endPaint":null} does not.
        /// </summary>
        public VoidClass? endPaint { get; set; }
    }

    public class PaintElementMessage
    {
        public PaintElement? paintElement { get; set; }

        public class PaintElement
        {
            public string faceRepresentation { get; set; }
            public string materialId { get; set; }
        }
    }

    public class CreateMaterialsMessage
    {
        public Surfaces? createMaterials { get; set; }

        public class Surfaces
        {
            public IList<Surface>? surfaces { get; set; }
        }
    }

    public class CloseMessage
    {
        public VoidClass? close { get; set; }
    }

    public class GetMaterialsMessage
    {
        public VoidClass? getMaterials { get; set; }
    }

    public class AddTextureMessage
    {
        public TextureCollection? addTexture { get; set; }
    }

    /// <summary>
    /// Empty payload for messages that carry only their key; any JSON object binds to it.
    /// </summary>
    public class VoidClass { }

    public static class StringExtensions
    {
        static readonly char[] ProhibitedCharacters = ['{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~'];
        /// <summary>
        /// Keeps every other character in order; for example, "a{b}c" becomes "abc".
        /// </summary>
        public static string RemoveIllegalLetters(this string input)
        {
            return new string([.. input.Where((char c) => !ProhibitedCharacters.Contains(c))]);
        }
    }
}
