/*
 * Names the server environment given to SelmeDex when it is built.
 */
namespace SelmeDex.Apis.Foresight
{
    public enum ForesightApiType
    {
        Test,
        Dev,
        Staging,
        Production
    }
}
