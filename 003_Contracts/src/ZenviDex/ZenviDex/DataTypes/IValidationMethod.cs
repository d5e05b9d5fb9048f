namespace Telrevex.DataTypes
{
    /// <summary>
    /// A check of an application's detect-install rule: true when what it looks for is on the machine
    /// </summary>
    public interface IValidationMethod
    {
        bool Validate();
    }
}
