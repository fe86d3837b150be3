namespace Planimate.Engine
{
    // Planimate's engine as a .NET object: handed to each new instance whose class has InitPLEngine(object).
    public class PLEngineCore
    {
    }
}
