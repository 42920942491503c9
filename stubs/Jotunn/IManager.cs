// Stand-in for Jotunn's IManager: what every Jotunn manager is.
namespace Jotunn.Managers;

public interface IManager
{
}
