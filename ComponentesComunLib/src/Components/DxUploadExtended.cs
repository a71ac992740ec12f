/*
 * Adds a MaxFiles limit to the DevExpress upload, and CheckFiles trims Files by size bounds and
 * count.
 */
using System.Linq;
using DevExpress.Blazor;
using DevExpress.Blazor.Upload.Internal;
using Microsoft.AspNetCore.Components;

namespace ComponentesComunLib.Components;

public class DxUploadExtended : DevExpress.Blazor.DxUpload
{
    [Parameter]
    public int MaxFiles { get; set; }

    public void CheckFiles(bool removeInvalidFiles)
    {
        var checkedFiles = removeInvalidFiles ? Files.Where(x => x.Size >= MinFileSize && x.Size <= MaxFileSize) : Files;
        // Zero or less means no count limit; with 5 files and MaxFiles 3, the first 3 in order are
        // kept.
        if (MaxFiles > 0)
            checkedFiles = checkedFiles.Take(MaxFiles);
        Files = checkedFiles.ToList();
    }
}
