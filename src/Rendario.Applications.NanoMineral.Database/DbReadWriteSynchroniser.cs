namespace Rendario.Applications.NanoMineral.Database
{
    /// <summary>Synchronises reading and writing of a measurement database; SQLite's own locking does the work here.</summary>
    public interface IDbReadWriteSynchroniser
    {
    }

    public class DbReadWriteSynchroniser : IDbReadWriteSynchroniser
    {
    }
}
