/*
 * Shows a popup in which the user drops or picks files that upload at once, in chunks, to the
 * app's upload endpoint, and on close hands the kept files to the parent. A selection passes
 * through a size filter and a count cap into PendingFiles. The start, finish, abort and error
 * events keep a running count of uploads in flight, and the Aceptar button follows
 * CanProcessFiles, which those events set true only when that count returns to zero. Opening
 * resets the lists and the count and sets Canceled. Every way of closing, by either button or by
 * the popup itself, goes through the Visible setter, which calls ProcessCompleted and then deletes
 * the temporary files of uploads that were not handed on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using ComponentesComunLib.Components;
using Microsoft.Extensions.Logging;

#pragma warning disable 1591

namespace ZalvaZoWebApp.Components
{
    public class UploadFile : ComponentBase
    {
        /// <summary>
        /// Backing field for Visible; the setter compares against it before doing any open or close
        /// work.
        /// </summary>
        private bool _visible;

        /// <summary>
        /// Guid and name of each file whose upload finished, kept without duplicates; on close,
        /// entries not matched in PendingFiles lose their temporary file.
        /// </summary>
        protected List<KeyValuePair<string, string>> UploadedFiles { get; set; } = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Files to hand to the parent: the first MaxFiles of SelectedFiles, minus any that later
        /// abort or fail.
        /// </summary>
        protected List<UploadFileInfo> PendingFiles { get; set; } = new List<UploadFileInfo>();
        /// <summary>
        /// The selection after dropping empty files and those over MaxFileSize; its count drives
        /// the too-many-files warning.
        /// </summary>
        protected List<UploadFileInfo> SelectedFiles { get; set; } = new List<UploadFileInfo>();

        protected bool UploadVisible { get; set; }
        protected DxPopup DxPopup { get; set; }
        protected DxUploadExtended DxUpload { get; set; }

        [Inject]
        protected IWebHostEnvironment HostingEnvironment { get; set; }

        [Inject]
        protected IConfiguration Configuration { get; set; }

        [Inject]
        protected NavigationManager NavigationManager { get; set; }
        [Inject]
        protected ILogger<UploadFile> Logger { get; set; }

        /// <summary>
        /// Called on every close with PendingFiles and Canceled, before any temporaries are
        /// deleted.
        /// </summary>
        [Parameter]
        public Action<IEnumerable<UploadFileInfo>, bool> ProcessCompleted { get; set; }

        /// <summary>
        /// Set on opening and cleared by Aceptar, so a close through the popup's own control
        /// reports cancellation.
        /// </summary>
        public bool Canceled { get; protected set; }

        /// <summary>
        /// Enables Aceptar; set after a selection that leaves pending files, cleared when any
        /// upload starts, and set again when the in-flight count reaches zero.
        /// </summary>
        public bool CanProcessFiles { get; protected set; }

        [Parameter]
        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                // Acting only on a change keeps a parent re-render with the same value from
                // clearing the lists or repeating the close work.
                if (_visible != value)
                {
                    _visible = value;
                    if (_visible)
                    {
                        Logger?.LogTrace(nameof(Visible));
                        PendingFiles.Clear();
                        SelectedFiles.Clear();
                        UploadedFiles.Clear();
                        Canceled = true;
                        CanProcessFiles = false;
                        // Without this reset, uploads left unfinished from an earlier opening
                        // would keep the count above zero and Aceptar disabled.
                        _startedFiles = 0;
                    }
                    else
                    {
                        // The parent is told first, then only uploads with no pending entry of the
                        // same Guid and name are kept for deletion: if A, B and C uploaded and
                        // only A and B are pending, only C's temporary is removed, even when
                        // Canceled is true.
                        ProcessCompleted?.Invoke(PendingFiles, Canceled);
                        UploadedFiles = UploadedFiles.Except(
                            PendingFiles.Select(x => new KeyValuePair<string, string>(x.Guid, x.Name))
                        ).ToList();

                        if (HostingEnvironment != null && Configuration != null && UploadedFiles.Count > 0)
                        {
                            string uploadFolder = Path.Combine(HostingEnvironment.ContentRootPath, "Uploads");
                            // The configured UploadFiles:Uploads path wins;
                            // ContentRootPath/Uploads is used only when that key is absent.
                            uploadFolder = Configuration.GetValue("UploadFiles:Uploads", uploadFolder);
                            foreach (KeyValuePair<string, string> kv in UploadedFiles.Distinct())
                            {
                                // Temporaries are named by the upload's Guid plus .tmp; a missing
                                // file is skipped rather than treated as an error.
                                string filePath = Path.Combine(uploadFolder, kv.Key + ".tmp");
                                if (File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                }
                            }
                        }
                    }
                }
            }
        }

        [Parameter]
        public EventCallback<bool> VisibleChanged
        {
            get
            {
                return _visibleChanged;
            }
            set
            {
                _visibleChanged = value;
            }
        }
        private EventCallback<bool> _visibleChanged;

        [Parameter]
        public List<string> AcceptedFileTypes { get; set; } = new List<string>() { ".csv", ".txt" };
        [Parameter]
        public int ChunkSize { get; set; } = -1;
        [Parameter]
        public int MaxFileSize { get; set; } = -1;
        [Parameter]
        public int MaxFiles { get; set; } = -1;


        /// <summary>
        /// Zero or negative parameters are replaced from configuration, with defaults of 1000000,
        /// 50000000 and 5. This runs after rendering, so the first render passes the -1 values to
        /// the upload control, and the configured values reach it on the next render.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            if (ChunkSize <= 0)
            {
                ChunkSize = Configuration.GetValue<int>("UploadFiles:ChunkSize", 1000000);
            }
            if (MaxFileSize <= 0)
            {
                MaxFileSize = Configuration.GetValue<int>("UploadFiles:MaxFileSize", 50000000);
            }
            if (MaxFiles <= 0)
            {
                MaxFiles = Configuration.GetValue<int>("UploadFiles:MaxFiles", 5);
            }
        }

        protected void SelectedFilesChanged(IEnumerable<UploadFileInfo> files)
        {
            // Files of size 0 or above MaxFileSize are dropped, then the first MaxFiles are kept.
            // For example, with MaxFiles 5 and seven valid files, SelectedFiles has seven,
            // PendingFiles has five, and the warning appears.
            SelectedFiles = (MaxFileSize > 0 ? files.Where(x => x.Size >= 1 && x.Size <= MaxFileSize).ToList() : files.ToList());
            PendingFiles = (MaxFiles > 0 ? SelectedFiles.Take(MaxFiles) : SelectedFiles).ToList();
            // The upload list's visibility follows the unfiltered selection, so it shows even when
            // every file was filtered out.
            UploadVisible = files.Any();
            CanProcessFiles = PendingFiles.Count > 0;
            Logger?.LogDebug("Cargando {files}", PendingFiles.Select(x => x.Name));
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Counts uploads in flight: up on start, down on finish, abort or error.
        /// </summary>
        private int _startedFiles;
        protected void FileUploadStarted(FileUploadEventArgs fileUploadEventArgs)
        {
            _startedFiles++;
            // Aceptar is disabled as soon as any upload begins.
            CanProcessFiles = false;
            Logger?.LogDebug("FileUploadStarted para el archivo {file}; startedFiles={startedFiles}", fileUploadEventArgs.FileInfo.Name, _startedFiles);
            InvokeAsync(StateHasChanged);
        }
        protected void FileUploadAborted(FileUploadEventArgs fileUploadEventArgs)
        {
            _startedFiles--;
            // A file that did not arrive whole is not handed on to the parent.
            PendingFiles.RemoveAll(x => x.Guid == fileUploadEventArgs.FileInfo.Guid);
            CanProcessFiles = _startedFiles == 0;
            Logger?.LogWarning("FileUploadAborted en el archivo {file}; startedFiles={startedFiles}", fileUploadEventArgs.FileInfo.Name, _startedFiles);
            InvokeAsync(StateHasChanged);
        }

        protected void FileUploadError(FileUploadEventArgs fileUploadEventArgs)
        {
            _startedFiles--;
            // Failed files are dropped from PendingFiles just like aborted ones.
            PendingFiles.RemoveAll(x => x.Guid == fileUploadEventArgs.FileInfo.Guid);
            CanProcessFiles = _startedFiles == 0;
            Logger?.LogError("Error en el archivo {file}; startedFiles={startedFiles}", fileUploadEventArgs.FileInfo.Name, _startedFiles);
            InvokeAsync(StateHasChanged);
        }

        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        /// <summary>
        /// Divides by 1024 while the rounded quotient is at least 1, then formats to one decimal
        /// with the current culture's separators. For 1536, the quotient 1.5 rounds to 2, so there
        /// is one step and the result is 1.5 KB. Because of the rounding, 600 bytes already steps
        /// up to 0.6 KB, while 512 gives 0.5, which rounds to even 0, so it stays as 512.0 bytes.
        /// </summary>
        private static string SizeSuffix(decimal value)
        {
            // Negative sizes are formatted by magnitude and prefixed with a minus sign.
            if (value < 0) { return "-" + SizeSuffix(-value); }

            int i = 0;
            decimal dValue = value;
            while (Math.Round(dValue / 1024) >= 1)
            {
                dValue /= 1024;
                i++;
            }

            return string.Format("{0:n1} {1}", dValue, SizeSuffixes[i]);
        }

        protected void FileUploaded(FileUploadEventArgs fileUploadEventArgs)
        {
            _startedFiles--;
            // Distinct leaves a single entry if the same file is reported as uploaded twice.
            UploadedFiles.Add(new KeyValuePair<string, string>(fileUploadEventArgs.FileInfo.Guid, fileUploadEventArgs.FileInfo.Name));
            UploadedFiles = UploadedFiles.Distinct().ToList();
            Logger?.LogInformation("Se cargó el archivo {file} con {size}; startedFiles={startedFiles}", fileUploadEventArgs.FileInfo.Name, SizeSuffix(fileUploadEventArgs.FileInfo.Size), _startedFiles);
            // Aceptar is enabled again only when the last in-flight upload completes.
            CanProcessFiles = _startedFiles == 0;
            InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Resolves a relative path against the app's base URI; returns empty when no
        /// NavigationManager is injected.
        /// </summary>
        protected string GetUploadUrl(string url) => NavigationManager?.ToAbsoluteUri(url).AbsoluteUri ?? string.Empty;

        /// <summary>
        /// While uploads are running or nothing is pending, this only clears Canceled and leaves
        /// the popup open.
        /// </summary>
        private async Task OnOk(MouseEventArgs args)
        {
            Canceled = false;
            if (CanProcessFiles)
            {
                // Setting Visible runs the close path, which notifies the parent and deletes the
                // temporaries; VisibleChanged then tells a two-way binding of the parent.
                Visible = false;
                await VisibleChanged.InvokeAsync(Visible);
            }
        }
        private async Task OnCancel(MouseEventArgs args)
        {
            // Canceled must be set before Visible, because the setter passes it to
            // ProcessCompleted.
            Canceled = true;
            Visible = false;
            await VisibleChanged.InvokeAsync(Visible);
        }

        /// <summary>
        /// The render tree is built by hand. The sequence numbers are fixed literals that Blazor's
        /// diffing relies on, so a new node needs a new unique number rather than a renumbering.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxPopup>(0);
            builder.AddAttribute(1, "HeaderText", "Cargar archivos");
            builder.AddAttribute(2, "Width", "700px");
            builder.AddAttribute(3, "Visible", Visible);
            // Closing from the popup itself goes through the Visible setter, so it runs the same
            // close path with Canceled as it stands.
            builder.AddAttribute(4, "VisibleChanged", EventCallback.Factory.Create<bool>(this, async (bool value) => { Visible = value; await VisibleChanged.InvokeAsync(value); }));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(popupBuilder =>
            {
                popupBuilder.OpenComponent<DxFormLayout>(6);
                popupBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(layoutBuilder =>
                {
                    layoutBuilder.OpenComponent<DxFormLayoutItem>(8);
                    layoutBuilder.AddAttribute(9, "ColSpanMd", 12);
                    layoutBuilder.AddAttribute(10, "Template", (RenderFragment<object>)(context => itemBuilder =>
                    {
                        itemBuilder.OpenElement(11, "div");
                        // The ids dropZone and selectButton are the targets of the upload
                        // control's external selectors below; renaming either one breaks
                        // drag-and-drop or the file picker.
                        itemBuilder.AddAttribute(12, "id", "dropZone");
                        itemBuilder.AddAttribute(13, "class", "card custom-drop-zone jumbotron w-100 m-0");
                        itemBuilder.AddAttribute(14, "style", "text-align: center");
                        itemBuilder.AddMarkupContent(15, "<span class=\"drop-file-icon mb-3\"></span>\r\n                    ");
                        itemBuilder.AddMarkupContent(16, "<span>Arrastre y suelte uno o más archivos aquí</span>\r\n                    ");
                        itemBuilder.AddMarkupContent(17, "<span class=\"m-1\">ó</span>\r\n                    ");
                        itemBuilder.AddMarkupContent(18, "<button id=\"selectButton\" class=\"btn border-primary btn-primary m-1\">Seleccione los archivos a cargar</button>");
                        // Warns when more valid files were chosen than will be taken.
                        if (MaxFiles > 0 && SelectedFiles.Count > MaxFiles)
                        {
                            itemBuilder.OpenElement(19, "span");
                            itemBuilder.AddAttribute(20, "style", "color: var(--bs-orange)");
                            itemBuilder.AddMarkupContent(21, "AVISO: únicamente se tomarán los primeros ");
                            itemBuilder.AddContent(22, MaxFiles);
                            itemBuilder.AddMarkupContent(23, " archivos válidos");
                            itemBuilder.CloseElement();
                        }
                        itemBuilder.CloseElement();
                        itemBuilder.AddMarkupContent(24, "\r\n\r\n                ");
                        itemBuilder.OpenComponent<DxUploadExtended>(25);
                        itemBuilder.AddAttribute(26, "Name", "uploadFile");
                        itemBuilder.AddAttribute(27, "Visible", UploadVisible);
                        itemBuilder.AddAttribute(28, "AllowMultiFileUpload", true);
                        itemBuilder.AddAttribute(29, "ExternalSelectButtonCssSelector", "#selectButton");
                        itemBuilder.AddAttribute(30, "ExternalDropZoneCssSelector", "#dropZone");
                        itemBuilder.AddAttribute(31, "ChunkSize", ChunkSize);
                        itemBuilder.AddAttribute(32, "AcceptedFileTypes", AcceptedFileTypes);
                        // The same list serves as both the accepted types and the allowed
                        // extensions.
                        itemBuilder.AddAttribute(33, "AllowedFileExtensions", AcceptedFileTypes);
                        itemBuilder.AddAttribute(34, "MaxFileSize", MaxFileSize);
                        // A minimum of 1 matches the size filter in SelectedFilesChanged.
                        itemBuilder.AddAttribute(35, "MinFileSize", 1);
                        itemBuilder.AddAttribute(36, "MaxFiles", MaxFiles);
                        itemBuilder.AddAttribute(37, "ExternalDropZoneDragOverCssClass", "bg-light border-secondary text-dark");
                        // Chunks of ChunkSize bytes are posted to this endpoint, resolved to an
                        // absolute URL.
                        itemBuilder.AddAttribute(38, "UploadUrl", GetUploadUrl("api/Upload/UploadChunkFile/"));
                        itemBuilder.AddAttribute(39, "SelectedFilesChanged", EventCallback.Factory.Create<IEnumerable<UploadFileInfo>>(this, SelectedFilesChanged));
                        itemBuilder.AddAttribute(40, "FileUploadStarted", EventCallback.Factory.Create<FileUploadEventArgs>(this, FileUploadStarted));
                        itemBuilder.AddAttribute(41, "FileUploadAborted", EventCallback.Factory.Create<FileUploadEventArgs>(this, FileUploadAborted));
                        itemBuilder.AddAttribute(42, "FileUploadError", EventCallback.Factory.Create<FileUploadErrorEventArgs>(this, new Action<FileUploadErrorEventArgs>(FileUploadError)));
                        itemBuilder.AddAttribute(43, "FileUploaded", EventCallback.Factory.Create<FileUploadEventArgs>(this, FileUploaded));
                        // Instant mode starts each upload as soon as files are selected, which is
                        // what raises the start and finish events handled above.
                        itemBuilder.AddAttribute(44, "UploadMode", UploadMode.Instant);
                        itemBuilder.AddAttribute(45, "CssClass", "w-100");
                        itemBuilder.AddComponentReferenceCapture(46, value => DxUpload = (DxUploadExtended)value);
                        itemBuilder.CloseComponent();
                    }));
                    layoutBuilder.CloseComponent();
                    layoutBuilder.AddMarkupContent(47, "\r\n\r\n        ");
                    layoutBuilder.OpenComponent<DxFormLayoutItem>(48);
                    layoutBuilder.AddAttribute(49, "Template", (RenderFragment<object>)(context => itemBuilder =>
                    {
                        itemBuilder.OpenComponent<DxButton>(50);
                        itemBuilder.AddAttribute(51, "Text", "Aceptar");
                        itemBuilder.AddAttribute(52, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
                        // Aceptar follows CanProcessFiles, while Cancelar is always enabled.
                        itemBuilder.AddAttribute(53, "Enabled", CanProcessFiles);
                        itemBuilder.CloseComponent();
                        itemBuilder.AddMarkupContent(54, "\r\n                ");
                        itemBuilder.OpenComponent<DxButton>(55);
                        itemBuilder.AddAttribute(56, "Text", "Cancelar");
                        itemBuilder.AddAttribute(57, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
                        itemBuilder.CloseComponent();
                    }));
                    layoutBuilder.CloseComponent();
                }));
                popupBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(58, value => DxPopup = (DxPopup)value);
            builder.CloseComponent();
        }
    }
}
