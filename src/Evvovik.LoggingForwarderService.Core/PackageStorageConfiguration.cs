namespace Evvovik.LoggingForwarderService
{
  /// <summary>
  /// Configuration of the directory in which the packages and the temporary data are stored.
  /// </summary>
  public class PackageStorageConfiguration : ITempDataDirectory
  {
    /// <inheritdoc />
    public string DirPath { get; set; }
  }
}
