/*
 * Stores and reads formula entries in a shared Azure table, all under the partition "public".
 * InitializeAsync must succeed before GetAll or SaveToLibraryAsync, because both use the client it
 * creates. Entries are keyed by a hash of their LaTeX, so saving the same formula again replaces
 * only the image on the existing row instead of adding a new row.
 */
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Entities;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Azure;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Graphics;

namespace Caldarix.MathEditor.Services;

public class LibraryService : ILibraryService
{
    private const string TableName = "PublicLibrary";

    private readonly string SasToken = Preferences.Default.Get<string>("SasToken", "", null);
    private readonly string _uriString = Preferences.Default.Get<string>("TablesUrl", "https://tablestore.example", null) + "/PublicLibrary";
    private readonly IDeviceInfoService _deviceInfoService;

    private TableClient? _tableClient;
    private Response<Azure.Data.Tables.Models.TableItem>? _table;
    private string _deviceId;

    /// <summary>
    /// Maximum width or height, in pixels, passed to Downsize in ResizePhotoStream.
    /// </summary>
    private const float _imageMaxResolution = 20;

    public LibraryService(IDeviceInfoService deviceInfoService)
    {
        _deviceInfoService = deviceInfoService;
    }
    public async Task<bool> InitializeAsync()
    {
        try
        {
            _tableClient = new TableClient(
                 new Uri(_uriString),
                 new AzureSasCredential(SasToken));

            _table = await _tableClient.CreateIfNotExistsAsync();
            _deviceId = _deviceInfoService.GetDeviceID();
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }
    public async Task <IList<LibraryEntity>> GetAll()
    {
        // No filter is given, so every entity in every partition is read and held in memory as one
        // list.
        return await _tableClient.QueryAsync<LibraryEntity>().ToListAsync();
    }
    public async Task<bool> SaveToLibraryAsync(string title, string latex, byte[] image)
    {
        try
        {
            var partitionKey = "public";
            // Uppercase hex SHA-256 of the UTF-8 LaTeX, always 64 characters; identical LaTeX
            // gives the same row whatever the title.
            var rowKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(latex)));

            var entity = await _tableClient.GetEntityIfExistsAsync<LibraryEntity>(partitionKey, rowKey);

            if (!entity.HasValue)
            {

                var resultEntry = new LibraryEntity
                {
                    PartitionKey = partitionKey,
                    RowKey = rowKey,
                    Title = title,
                    Latex = latex,
                    Image = image,
                };

                await _tableClient.AddEntityAsync(resultEntry);

                // Both the add path and the update path return false; true comes only from the
                // catch when a step throws.
                return false;
            }
            var updatedItem = entity.Value;
            // Only the image is replaced; the title and LaTeX stay as they were first saved.
            updatedItem.Image = image;

            // Passing the ETag makes the update conditional: if the row changed after it was read,
            // the call throws and the catch returns true.
            _tableClient.UpdateEntity(updatedItem, updatedItem.ETag);

            return false;
        }
        catch (Exception ex)
        {
            return true;
        }
    }
    /// <summary>
    /// Decodes the bytes with the platform image loader and scales the image so that neither side
    /// exceeds _imageMaxResolution. The true argument has Downsize dispose the original image.
    /// Returns null when decoding yields no image.
    /// </summary>
    private async Task<byte[]> ResizePhotoStream(byte[] imageData)
    {
        byte[] returnableByteArray = null;

        using (MemoryStream mStream = new MemoryStream(imageData))
        {
            Microsoft.Maui.Graphics.IImage image = PlatformImage.FromStream(mStream);

            if (image != null)
            {
                Microsoft.Maui.Graphics.IImage resizedImage = image.Downsize(_imageMaxResolution, true);

                returnableByteArray = resizedImage.AsBytes();
            }
        }

        return returnableByteArray;
    }
}
