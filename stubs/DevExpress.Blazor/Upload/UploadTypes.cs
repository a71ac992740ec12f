// Stand-in for DevExpress Blazor's upload types (UploadFileInfo, FileUpload*EventArgs) and the
// DevExpress.Blazor.Upload.Internal namespace: only what this project uses.
namespace DevExpress.Blazor
{
    /// <summary>A file the user picked: Guid names it on the server ("&lt;Guid&gt;.tmp" in the upload endpoint).</summary>
    public class UploadFileInfo
    {
        internal UploadFileInfo(string guid, string name, long size, string type)
        {
            Guid = guid;
            Name = name;
            Size = size;
            Type = type;
        }
        public string Guid { get; }
        public string Name { get; }
        public long Size { get; }
        public string Type { get; }
    }

    public class FileUploadEventArgs
    {
        internal FileUploadEventArgs(UploadFileInfo fileInfo) => FileInfo = fileInfo;
        public UploadFileInfo FileInfo { get; }
    }

    public class FileUploadErrorEventArgs : FileUploadEventArgs
    {
        internal FileUploadErrorEventArgs(UploadFileInfo fileInfo, string message, int statusCode) : base(fileInfo)
        {
            Message = message;
            StatusCode = statusCode;
        }
        /// <summary>Why the upload failed.</summary>
        public string Message { get; }
        /// <summary>The HTTP status the upload endpoint answered, 0 when there was no answer.</summary>
        public int StatusCode { get; }
    }
}

namespace DevExpress.Blazor.Upload.Internal
{
    /// <summary>A file the user picked, as the browser describes it.</summary>
    public record SelectedFile(string Name, long Size, string Type);

    /// <summary>What the browser sends after a pick: to Url, in ChunkSize pieces, the files with a Guid (null: not sent).</summary>
    public record UploadStart(string Url, int ChunkSize, string?[] Guids);

    /// <summary>One file in the upload list and its upload state.</summary>
    internal sealed class UploadFileItem(UploadFileInfo info, string? invalidReason)
    {
        public UploadFileInfo Info { get; } = info;
        public string? InvalidReason { get; } = invalidReason;
        public bool Uploading { get; set; }
        public bool Failed { get; set; }
        public int Percent { get; set; }
        public string Status { get; set; } = invalidReason ?? "";
    }
}
