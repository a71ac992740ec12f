/*
 * Contract for an upload grid: an observable upload list, clearing, asynchronous refresh and
 * status notifications.
 */
using ZalvaZoWebApp.Models;
using System.Collections.ObjectModel;

namespace ZalvaZoWebApp.Components
{
	public interface ICargueArchivosGridBase : INotifyStatusChanged
	{
		ObservableCollection<CargueArchivo> CargueArchivosList { get; }
		void Clear();
		Task RefreshGrid();
	}
}
