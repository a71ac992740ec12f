/*
 * Lists the two download formats, JSON and CSV.
 */
using ZalvaZo.Comunes;
using ZalvaZoWebApp.Models;
using ZalvaZoWebApp.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalvaZoWebApp.Controllers
{
    enum TipoDescarga
    {
        Json,
        Csv
    }
}
