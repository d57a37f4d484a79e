namespace Galvera.Api.Models
{
    /// <summary>
    /// A usage of an asset, as Galvera answers it: the fields that created it
    /// </summary>
    public class Usage : CreateUsageQuery
    {
    }
}
