// Stand-in for Jotunn's CustomEntity: the base of everything a mod adds through Jotunn.
namespace Jotunn.Entities;

public abstract class CustomEntity
{
}
