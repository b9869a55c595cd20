/*
 * Records in an Azure table that a device has confirmed a given setting, and reports whether that
 * was already recorded. Rows use the SettingsFor name as the partition and the device id as the
 * row key. A dictionary held by the instance answers repeat questions without calling the table.
 * InitializeAsync must succeed before IsSettingsSavedAsync.
 */
using Azure;
using Azure.Data.Tables;
using Caldarix.MAUI.Enums;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Entities;
using System.Net.NetworkInformation;

namespace Caldarix.MathEditor.Services;

public class SettingsService : ISettingsService
{
    private const string TableName = "Settings";

    private readonly string SasToken = Preferences.Default.Get<string>("SasToken", "", null);
    private readonly string _uriString = Preferences.Default.Get<string>("TablesUrl", "https://tablestore.example", null) + "/Settings";
    private readonly IDeviceInfoService _deviceInfoService;

    private readonly Dictionary<string, bool> _savedSettings = new Dictionary<string, bool>();

    private TableClient? _tableClient;
    private Response<Azure.Data.Tables.Models.TableItem>? _table;
    private string _deviceId;

    public SettingsService(IDeviceInfoService deviceInfoService)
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
    public async Task<bool> IsSettingsSavedAsync(SettingsFor settingFor)
    {
        try
        {
            var partitionKey = settingFor.ToString();
            // If no device id was cached, the row key is an empty string.
            var rowKey = _deviceId ?? "";
            var key = partitionKey + "_" + rowKey;

            // A cache hit returns true without reaching the table.
            if (_savedSettings.TryGetValue(key, out var  _))
            {
                return true;
            }

            // The key is cached before the lookup, so any later call on this instance returns
            // true, even when this call creates the row or fails.
            _savedSettings.Add(key, true);

            var entity = await _tableClient.GetEntityIfExistsAsync<SettingForEntity>(partitionKey, rowKey);

            // No stored row means the setting was not seen before: a confirmed row is written and
            // false is returned. Trace: first call returns false, second call returns true from
            // the cache.
            if (!entity.HasValue)
            {

                var resultEntry = new SettingForEntity
                {
                    PartitionKey = partitionKey,
                    RowKey = rowKey,
                    IsConfirmed = true,
                };

                await _tableClient.AddEntityAsync(resultEntry);

                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Failures return false, but the cache entry added above stays in place.
            return false;
        }
    }
}
