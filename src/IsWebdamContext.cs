namespace Galvera
{
    /// <summary>
    /// Whether the add-on is set up for Webdam (GalveraOptions.Webdam)
    /// </summary>
    public delegate bool IsWebdamContext();
}
