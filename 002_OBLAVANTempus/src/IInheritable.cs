/*
 * Exposes a value of the reference type T wrapped as an InheritedValue.
 */
namespace OBLAVAN.Tempus
{
    public interface IInheritable<T> where T : class
    {
        InheritedValue<T> Value { get; }
    }
}
