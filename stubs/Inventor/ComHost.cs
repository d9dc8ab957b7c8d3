// Stand-in for COM activation, linked into the two Inventor tools: on Mono, Type.GetTypeFromProgID
// and Marshal.GetActiveObject are not implemented. These global classes are found before the
// System ones; "Inventor.Application" reaches the Inventor stand-in, any other ProgID the framework.

static class Type
{
    public static readonly object Missing = System.Reflection.Missing.Value;

    // a new hidden instance with no documents open, made by Activator.CreateInstance
    public static System.Type GetTypeFromProgID(string progID)
    {
        return progID == "Inventor.Application" ? typeof(Inventor.Application) : System.Type.GetTypeFromProgID(progID);
    }
}

static class Marshal
{
    // the running session named by the INVENTOR_SESSION folder
    public static object GetActiveObject(string progID)
    {
        return progID == "Inventor.Application" ? Inventor.Application.Running() : System.Runtime.InteropServices.Marshal.GetActiveObject(progID);
    }
}
