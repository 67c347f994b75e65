/* The states the registration check answers. RegisteredPaid is the one licensed state; every
   "is this copy licensed?" caller compares against it. */
namespace Services.Definitions
{
    public enum RegistrationResponseTypes
    {
        Unknown,
        NotRegistered,
        Trial,
        Expired,
        RegisteredServerError,
        RegisteredPaid
    }
}
