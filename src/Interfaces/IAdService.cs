/*
 * Declares an async ad readiness check, a privacy options display and a consent revision value.
 */
using System.Threading.Tasks;

namespace JALRONO.Interfaces
{
    public interface IAdService
    {
        bool PrivacyOptionsRequired { get; }

        int ConsentRevision { get; }

        Task<bool> EnsureReadyAsync();

        Task ShowPrivacyOptionsAsync();
    }
}
