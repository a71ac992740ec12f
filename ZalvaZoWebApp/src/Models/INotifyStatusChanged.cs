/*
 * Asynchronous hook for components told of a property change, with its sender and handler.
 */
using Comunes.Seguridad.API;
using System.ComponentModel;

namespace ZalvaZoWebApp.Models
{
	public interface INotifyStatusChanged
	{
		Task OnNotifyStatusChanged(bool updateAll, PropertyChangedEventHandler eventHandler, object sender, string propertyName);
	}
}
