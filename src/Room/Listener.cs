/// <summary>
/// Holds a host and connection number, both fixed at construction.
/// </summary>
public class Listener
{
    public int Connection { get; private set; }
    public int Host { get; private set; }
    public Listener(int host, int con)
    {
        Host = host;
        Connection = con;
    }
}
