// Stand-in for the game's RoutedMethod: the handler shapes for RPCs with four or five arguments.
public class RoutedMethod<T, U, V, B>
{
    public delegate void Method(long sender, T t, U u, V v, B b);
}

public class RoutedMethod<T, U, V, B, K>
{
    public delegate void Method(long sender, T t, U u, V v, B b, K k);
}
