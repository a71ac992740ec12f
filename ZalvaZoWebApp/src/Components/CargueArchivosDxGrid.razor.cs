/*
 * Shows the uploaded-file list in a DevExpress grid; RefreshGrid reloads the grid reference, and
 * the pager is visible only while the list holds items.
 */
using BlazorPro.Spinkit;
using DevExpress.Blazor;
using ZalvaZoWebApp.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Servicios.zalvaZo.Models;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;

namespace ZalvaZoWebApp.Components
{
    public partial class CargueArchivosDxGrid : CargueArchivosGridBase<CargueArchivosDxGrid>, INotifyStatusChanged
    {
        public DxGrid? DxGrid { get; set; }

        /// <summary>
        /// With an empty list the pager is hidden.
        /// </summary>
        protected bool PagerVisible { get { return CargueArchivosList.Count > 0; } }

		public override async Task RefreshGrid()
		{
			try
			{
				DxGrid.Reload();
			}
			catch
			{
			}
            await Task.CompletedTask;
		}
	}
}
