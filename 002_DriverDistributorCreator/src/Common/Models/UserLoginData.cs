namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// SpecificNamePassword starts null; the class holds nothing else.
    /// </summary>
    public class UserLoginData
    {
        public string SpecificNamePassword { get; set; }
    }
}
