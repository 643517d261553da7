namespace Rendario.Applications.NanoMineral.Database
{
    public interface IDbReadWriteSynchroniser
    {
    }

    public class DbReadWriteSynchroniser : IDbReadWriteSynchroniser
    {
    }
}
