/*
 * Counts, per device and per UTC day, how often a menu action was used, and tells the caller
 * whether the free daily allowance is used up. Rows are partitioned by the action name and keyed
 * by device id plus UTC date, so every device starts a fresh count each UTC day. InitializeAsync
 * must succeed first, because it creates the client and caches the device id.
 */
using Azure;
using Azure.Data.Tables;
using Caldarix.Core.Editor;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Entities;
using System.Net.NetworkInformation;

namespace Caldarix.MathEditor.Services;

public class NotProCountService : INotProCountService
{
    private const string TableName = "NotPro";

    private readonly string SasToken = Preferences.Default.Get<string>("SasToken", "", null);
    private readonly string _uriString = Preferences.Default.Get<string>("TablesUrl", "https://tablestore.example", null) + "/NotPro";
    private readonly IDeviceInfoService _deviceInfoService;

    private TableClient? _tableClient;
    private Response<Azure.Data.Tables.Models.TableItem>? _table;
    private string _deviceId;

    public NotProCountService(IDeviceInfoService deviceInfoService)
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
           ); ;

            _table = await _tableClient.CreateIfNotExistsAsync();
            _deviceId = _deviceInfoService.GetDeviceID();
            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }
    public async Task<bool> IsLimitExceededAsync(MenuItemsActionType actionType)
    {
        try
        {
            // The enum name is the partition, e.g. "SharePng", so each action is counted
            // separately.
            var partitionKey = actionType.ToString();
            var utcNow = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var rowKey = _deviceId + "_" + utcNow.ToString();

            var entity = await _tableClient.GetEntityIfExistsAsync<NotProEntity>(partitionKey, rowKey.ToString());

            // The first use of the day creates the row with Count 1 and is allowed.
            if (!entity.HasValue)
            {

                var resultEntry = new NotProEntity
                {
                    PartitionKey = partitionKey,
                    RowKey = rowKey.ToString(),
                    Count = 1,
                };

                await _tableClient.AddEntityAsync(resultEntry);

                return false;
            }
            var updatedItem = entity.Value;

            // Trace: the first call creates Count 1 and returns false; the second sees 1, writes 2
            // and returns false; the third sees 2 and returns true. This allows two uses per
            // action per day.
            if (updatedItem.Count > 1)
            {
                return true;
            }
            else
            {
                updatedItem.Count = updatedItem.Count + 1;
                // This is a synchronous ETag-conditional update; if a concurrent write changed the
                // row, it throws and the catch reports the limit as exceeded.
                _tableClient.UpdateEntity(updatedItem, updatedItem.ETag);

                return false;
            }
        }
        catch (Exception ex)
        {
            // Any failure, including an uninitialized client or a network error, is treated as
            // limit exceeded.
            return true;
        }
    }
}
