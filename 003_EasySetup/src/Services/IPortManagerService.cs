namespace EasySetup.Services;

public interface IPortManagerService
{
}
