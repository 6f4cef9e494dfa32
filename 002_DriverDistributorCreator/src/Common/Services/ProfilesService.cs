namespace DriverDistributor.Common.Services
{
    public class ProfilesService : IProfilesService
    {
    }
}
