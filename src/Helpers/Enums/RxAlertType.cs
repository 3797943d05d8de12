/*
 * Alert kinds; the popup styles Info through its default branch.
 */
namespace JALRONO.Helpers.Enums
{ 
    namespace RX.Helpers
    {
        public enum RxAlertType
        {
            Info,
            Success,
            Warning,
            Error
        }
    }
}
