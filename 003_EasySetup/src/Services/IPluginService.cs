namespace EasySetup.Services;

public interface IPluginService
{
}
