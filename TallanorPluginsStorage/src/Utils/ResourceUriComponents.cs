namespace Tallanor.Plugins.Utils
{
    /// <summary>
    /// The parts of a request's resource that the signature names.
    /// </summary>
    public class ResourceUriComponents
    {
        public ResourceUriComponents(string AccountName, string ContainerName, string BlobName)
        {
            this.AccountName = AccountName;
            this.ContainerName = ContainerName;
            this.BlobName = BlobName;
        }

        public string AccountName { get; private set; }

        public string ContainerName { get; private set; }

        public string BlobName { get; private set; }
    }
}
