// Stand-in for the MelveVo registration (licence) server, which cannot be had here: it refuses every store,
// whatever serial number it is asked with (not registered, not expired).
namespace MelveVo.Registration;

public static class RegistrationServer
{
    public static Task<(bool isRegisted, bool isExpired)> CheckAsync(string serialNumber, string storeUrl) => Task.FromResult((false, false));
}
