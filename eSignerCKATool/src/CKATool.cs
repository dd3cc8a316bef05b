/*
 * Defines the integer codes for the API environment and the tool's three commands.
 */
namespace eSignerCKATool
{
    public enum ApiModeEnum
    {
        product = 0,
        sandbox = 1
    }

    public enum CommandLineEnum
    {
        config = 0,
        loadCert = 1,
        unloadCert = 2
    }

}
