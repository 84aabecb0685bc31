/*
 * Immutable record pairing a cancel flag with a string; value-compared.
 */
namespace OBLAVAN.Tempus.Shell
{
    public record DialogResponse(bool Cancel, string Value) { }
}
