// The start: plays the hosts' part (BepInEx loads the plug-ins, the game runs a small world).
public static class Program
{
    public static int Main(string[] args)
    {
        System.Console.WriteLine("The stand-in hosts are not ready yet.");
        return 0;
    }
}
