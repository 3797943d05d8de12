/*
 * Declares asynchronous retrieval of a read-only list of tutorial models.
 */
using JALRONO.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JALRONO.Interfaces
{
    public interface ITutorialesService
    {
        Task<IReadOnlyList<TutorialModel>> ObtenerTutorialesAsync();
    }
}
