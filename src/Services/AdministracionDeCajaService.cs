/*
 * Declares an empty public service class in the services namespace, with no fields or methods.
 */
using Newtonsoft.Json;
using JALRONO.Models;
using JALRONO.Models.Responses;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Intrinsics.Arm;

namespace JALRONO.Services
{
    public class AdministracionDeCajaService
    {
    }
}
