/*
 * Implemented by any type that exposes a readable display name.
 */
namespace Jallavia.Breeze.Api.Entry;

public interface IThingWithName
{
    string Name { get; }
}
