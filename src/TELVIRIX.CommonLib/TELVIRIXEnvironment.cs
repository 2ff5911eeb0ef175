/*
 * Defines two deployment environment values, production and beta, as a public enumeration.
 */
namespace TELVIRIX.CommonLib
{
    public enum TELVIRIXEnvironment
    {
        Prod,
        Beta
    }
}
