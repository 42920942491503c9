// Stand-in for Jotunn's extension methods: src/ imports the namespace but calls none of them.
namespace Jotunn.Extensions;

public static class GameObjectExtensions
{
}
