/*
 * Holds action claims and roles typed only as object, so any shape fits.
 */
namespace Common.Modals
{
    public class AppClaims
    {
        public object ActionClaims { get; set; }
        public object Roles { get; set; }
    }
}
