namespace Mdm.Dto
{
    /// <summary>
    /// A package as a headset is told of it and answers with it when it syncs.
    /// </summary>
    public class PackageDto
    {
        public string PackageName { get; set; }
        public string VersionNo { get; set; }
    }
}
