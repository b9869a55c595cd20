/*
 * Writes error reports as rows of an Azure table, through a TableClient built from a SAS token and
 * a table URL read from preferences. InitializeAsync must succeed before AddLogging: it creates
 * the client, creates the table if absent and caches the device id. AddLogging adds one entity per
 * call and swallows every failure, so a call made before initialization succeeds is silently lost
 * rather than thrown to the caller.
 */
using Azure;
using Azure.Data.Tables;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Entities;
using System.Net.NetworkInformation;

namespace Caldarix.MathEditor.Services;
public class ExceptionLoggingService : IExceptionLoggingService
{
    private const string TableName = "Exceptions";

    /// <summary>
    /// Read once when the instance is created, so later preference changes only reach new
    /// instances.
    /// </summary>
    private readonly string SasToken = Preferences.Default.Get<string>("SasToken", "", null);
    /// <summary>
    /// The table name is appended to the base URL, so the client addresses that table directly by
    /// URI.
    /// </summary>
    private readonly string _uriString = Preferences.Default.Get<string>("TablesUrl", "https://tablestore.example", null) + "/Exceptions";
    private readonly IDeviceInfoService _deviceInfoService;

    private TableClient? _tableClient;
    private Response<Azure.Data.Tables.Models.TableItem>? _table;
    private string _deviceId;
    public ExceptionLoggingService(IDeviceInfoService deviceInfoService)
    {
        _deviceInfoService = deviceInfoService;
    }
    public async Task<bool> InitializeAsync()
    {
        try
        {
            _tableClient = new TableClient(
                 new Uri(_uriString),
                 new AzureSasCredential(SasToken)
           );

            _table = await _tableClient.CreateIfNotExistsAsync();
            _deviceId = _deviceInfoService.GetDeviceID();
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }
    public async Task AddLogging(string key, string data)
    {
        try
        {
            var partitionKey = "exceptions";
            // Round-trip format with seven fractional-second digits, so two rows from one device
            // share a key only if both land in the same 100 ns tick.
            var utcNow = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK");
            // Every row goes to the single "exceptions" partition; the device id prefix plus the
            // timestamp makes each row key unique.
            var rowKey = _deviceId + "_" + utcNow;

            var resultEntry = new ExceptionsEntity
            {
                PartitionKey = partitionKey,
                RowKey = rowKey,
                Key = key,
                Exception = data,
            };

            await _tableClient.AddEntityAsync(resultEntry);
        }
        catch (Exception ex)
        {
           
        }
    }
}
