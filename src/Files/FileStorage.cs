/*
 * Stores uploaded files in Azure Blob Storage or Google Cloud Storage and issues time-limited read
 * URLs for them. Each upload writes to a name made of a new GUID folder plus the file name and
 * returns that name. Callers keep the name and later pass it to the signed-URL generator for the
 * same store. SignedUrlManagementService sits in front of a generator, fixing the lifetime and
 * turning empty names into null.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Microsoft.Extensions.Options;
using CYVITIX.Services.Files.BlobStorage.Models;

namespace CYVITIX.Services.Files.BlobStorage.Models
{
    public class AzureStorageConfiguration
    {
        public string? ConnectionString { get; set; }
        public string? ContainerName { get; set; }
    }

    public class GcpStorageConfiguration
    {
        public string? BucketName { get; set; }
        /// <summary>
        /// Path to a service-account key file; when this is null or empty, application default
        /// credentials are used instead.
        /// </summary>
        public string? CredentialsFile { get; set; }
    }
}

namespace CYVITIX.Services.Files.BlobStorage.Services
{
    public interface IFileStorageService
    {
        Task<string> UploadFileAsync(Stream content, string fileName, string contentType);
    }

    public interface ISharedFileAccessTokenGenerator
    {
        string GetSignedUrl(string blobName, TimeSpan validFor);
    }

    public interface ISasTokenManagementService
    {
        string? GetSignedUrl(string? blobName);
    }

    public class SignedUrlManagementService : ISasTokenManagementService
    {
        /// <summary>
        /// Every URL issued through this service is valid for one hour from the moment it is
        /// generated.
        /// </summary>
        private static readonly TimeSpan ValidFor = TimeSpan.FromHours(1);
        private readonly ISharedFileAccessTokenGenerator _sharedFileAccessTokenGenerator;

        public SignedUrlManagementService(ISharedFileAccessTokenGenerator sharedFileAccessTokenGenerator)
        {
            _sharedFileAccessTokenGenerator = sharedFileAccessTokenGenerator;
        }

        /// <summary>
        /// Null or empty names give null without reaching the generator, so records without a
        /// stored file produce no URL.
        /// </summary>
        public string? GetSignedUrl(string? blobName) =>
            string.IsNullOrEmpty(blobName) ? null : _sharedFileAccessTokenGenerator.GetSignedUrl(blobName, ValidFor);
    }

    public class AzureFileStorageService : IFileStorageService
    {
        private readonly BlobContainerClient _containerClient;

        public AzureFileStorageService(IOptions<AzureStorageConfiguration> configuration)
        {
            _containerClient = new BlobContainerClient(configuration.Value.ConnectionString, configuration.Value.ContainerName);
        }

        public async Task<string> UploadFileAsync(Stream content, string fileName, string contentType)
        {
            // Runs on every upload, so the first upload into a new container creates that
            // container.
            await _containerClient.CreateIfNotExistsAsync().ConfigureAwait(false);
            // The GUID folder keeps uploads that share a file name apart: two files called
            // logo.png end up under two different returned names.
            var blobName = $"{Guid.NewGuid()}/{fileName}";
            await _containerClient.GetBlobClient(blobName).UploadAsync(content,
                new Azure.Storage.Blobs.Models.BlobHttpHeaders { ContentType = contentType }).ConfigureAwait(false);
            return blobName;
        }
    }

    public class AzureBlobSignedUrlGenerator : ISharedFileAccessTokenGenerator
    {
        private readonly BlobContainerClient _containerClient;

        public AzureBlobSignedUrlGenerator(IOptions<AzureStorageConfiguration> configuration)
        {
            _containerClient = new BlobContainerClient(configuration.Value.ConnectionString, configuration.Value.ContainerName);
        }

        /// <summary>
        /// Grants read-only access until now plus validFor; GenerateSasUri can sign only when the
        /// container client was built from a connection string that carries an account key.
        /// </summary>
        public string GetSignedUrl(string blobName, TimeSpan validFor) =>
            _containerClient.GetBlobClient(blobName).GenerateSasUri(BlobSasPermissions.Read, DateTimeOffset.UtcNow.Add(validFor)).ToString();
    }

    public class GcpFileStorageService : IFileStorageService
    {
        private readonly GcpStorageConfiguration _configuration;

        public GcpFileStorageService(IOptions<GcpStorageConfiguration> configuration)
        {
            _configuration = configuration.Value;
        }

        public async Task<string> UploadFileAsync(Stream content, string fileName, string contentType)
        {
            var blobName = $"{Guid.NewGuid()}/{fileName}";
            // A storage client is created and disposed on every upload, with credentials loaded
            // again from the configuration each time.
            using var client = await StorageClient.CreateAsync(GcpCredentials.Load(_configuration)).ConfigureAwait(false);
            await client.UploadObjectAsync(_configuration.BucketName, blobName, contentType, content).ConfigureAwait(false);
            return blobName;
        }
    }

    public class GcpSignedUrlGenerator : ISharedFileAccessTokenGenerator
    {
        private readonly GcpStorageConfiguration _configuration;

        public GcpSignedUrlGenerator(IOptions<GcpStorageConfiguration> configuration)
        {
            _configuration = configuration.Value;
        }

        /// <summary>
        /// Signing needs a credential that can sign, such as the service-account key loaded by
        /// GcpCredentials, and the bucket comes from configuration.
        /// </summary>
        public string GetSignedUrl(string blobName, TimeSpan validFor) =>
            UrlSigner.FromCredential(GcpCredentials.Load(_configuration)).Sign(_configuration.BucketName, blobName, validFor);
    }

    internal static class GcpCredentials
    {
        /// <summary>
        /// An empty CredentialsFile selects application default credentials; otherwise the file is
        /// read as a service-account key and wrapped as a GoogleCredential.
        /// </summary>
        public static GoogleCredential Load(GcpStorageConfiguration configuration) =>
            string.IsNullOrEmpty(configuration.CredentialsFile)
                ? GoogleCredential.GetApplicationDefault()
                : CredentialFactory.FromFile<ServiceAccountCredential>(configuration.CredentialsFile).ToGoogleCredential();
    }
}
