/*
 * Stores publishes on an ISimpleObjectService, one folder per publish named from its UTC time.
 * Each folder holds a JSON region list, a JSON publish info and one subfolder per region, with a
 * ".bin" file per table and a completion marker holding the region's total size. A writer calls
 * SetRegionList, SetPublishInfo and SetDataBlock, then CloseRegion for each region. GetPublishInfo
 * lists a publish only when every region in its list has a marker, so a region must be closed
 * after all its data is written. Readers then call GetDataSize and GetDataBlock, and
 * RemoveOldFiles prunes older folders.
 */
namespace SelreLix
{
  using CmnGeneral;
  using Newtonsoft.Json;
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Text;

  public class ObjectServicePublisher : IPublisher
  {
    public ObjectServicePublisher(ISimpleObjectService objectService, bool bDisposeService = true)
    {
      m_ObjectService = objectService;
      m_bDisposeService = bDisposeService;
    }

    ~ObjectServicePublisher()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The service is disposed only on an explicit Dispose, and only when the constructor was told
    /// to own it. The finalizer path leaves it alone.
    /// </summary>
    public virtual void Dispose(bool bDisposing)
    {
      if (bDisposing && m_bDisposeService)
      {
        m_ObjectService.Dispose();
      }
    }

    public int GetBlockSize()
    {
      return m_ObjectService.GetBlockSize();
    }

    public void SetRegionList(DateTime publishTime, string[] regionList)
    {
      var relPath = Path.Combine(MakePublishFolderName(publishTime), PUBLISHED_REGIONS_FILENAME);
      var json = JsonConvert.SerializeObject(regionList);
      var rawData = UTF8Encoding.UTF8.GetBytes(json);
      // Written from position 0 with the rest of the file cut off, so a repeated call replaces the
      // earlier list.
      m_ObjectService.WriteFileBlock(relPath, rawData);
    }
    public string[] GetRegionList(DateTime publishTime)
    {
      var relPath = Path.Combine(MakePublishFolderName(publishTime), PUBLISHED_REGIONS_FILENAME);
      // Reads a single block. An empty file yields null, and GetString then throws.
      byte[] rawData =
        m_ObjectService.ReadFileBlock(relPath);
      return JsonConvert.DeserializeObject<string[]>(UTF8Encoding.UTF8.GetString(rawData));
    }

    public void SetPublishInfo(PublishInfo info)
    {
      var relPath = Path.Combine(MakePublishFolderName(info.PublishTime), PUBLISH_INFO_FILENAME);
      var json = JsonConvert.SerializeObject(info, m_JsonSerializerSettings);
      var rawData = UTF8Encoding.UTF8.GetBytes(json);
      m_ObjectService.WriteFileBlock(relPath, rawData);
    }

    public void SetDataBlock(DateTime publishTime, string regionGUID, string tableName,
      long position, byte[] data, int offset = 0, int count = -1)
    {
      try
      {
        // The range is checked before any path is built, so a bad range fails without touching
        // storage. A count of -1 means the rest of data after offset.
        if (offset < 0 || offset > data.Length)
        {
          throw new ArgumentOutOfRangeException("offset");
        }
        if (count < 0)
        {
          count = data.Length - offset;
        }
        else if (count > data.Length - offset)
        {
          throw new ArgumentOutOfRangeException("count");
        }
        string regionPath = MakeRegionPath(publishTime, regionGUID);
        var fileName = MakeFileName(tableName);
        string fullPath = Path.Combine(regionPath, fileName);
        // The service cuts the file after each written block, so the blocks of one table must be
        // written in ascending position order.
        m_ObjectService.WriteFileBlock(fullPath, data, offset, count, position);
      }
      catch
      {
        // Logs every argument, with nulls shown as "<null>" and data shown by its length, then
        // rethrows the original exception.
        log.ErrorFormat("SetDataBlock({0}, {1}, {2}, {3}, {4}, {5}, {6}) has failed", publishTime, 
          regionGUID == null ? "<null>" : regionGUID,
          tableName == null ? "<null>" : tableName,
          position, data == null ? "<null>" : "L:" + data.Length.ToString(),
          offset, count);
        throw;
      }
    }

    public void CloseRegion(DateTime publishTime, string regionGUID, long totalSize)
    {
      try
      {
        var regCompletePath = MakeRegionCompletePath(publishTime, regionGUID);
        // The marker's existence is what CheckRegions takes as a closed region, and GetDataSize
        // parses this text back into the size.
        var rawData = Encoding.UTF8.GetBytes(totalSize.ToString());
        m_ObjectService.WriteFileBlock(regCompletePath, rawData);
      }
      catch
      {
        log.ErrorFormat("CloseRegion({0}, {1}, {2}) has failed", publishTime, regionGUID, totalSize);
        throw;
      }
    }
    public void RemoveOldFiles(int maxCount, DateTime firstPublishTime)
    {
      var relPaths = m_ObjectService.GetDirectories();
      // Folder names share a prefix followed by a fixed-width time, so descending name order puts
      // the newest first. The first maxCount folders are kept and every later one is deleted with
      // its contents. Example: with five folders and maxCount 2, the three oldest are deleted;
      // maxCount 0 deletes all. Every folder under the root counts, not only publish folders.
      var selectedPaths = relPaths.OrderByDescending(d => d);
      foreach (var dir in selectedPaths)
      {
        if (maxCount > 0)
        {
          --maxCount;
        }
        else
        {
          m_ObjectService.DeleteDirectory(dir);
        }
      }
    }
    public PublishInfo[] GetPublishInfo(string[] requiredRegions = null)
    {
      var retval = new List<PublishInfo>();
      foreach (var path in m_ObjectService.GetDirectories())
      {
        try
        {
          var infoPath = Path.Combine(path, PUBLISH_INFO_FILENAME);
          // A folder whose info file is empty reads as null and is skipped. Any exception while
          // reading or parsing also skips that folder.
          if (m_ObjectService.ReadFileBlock(infoPath) is { } rawData)
          {
            var info = JsonConvert.DeserializeObject<PublishInfo>(
              UTF8Encoding.UTF8.GetString(rawData), m_JsonSerializerSettings);
            var time = info.PublishTime;
            // An info without a publish time takes it from its folder name.
            if (time.Equals(default))
            {
              info.PublishTime = GetPublishTimeFromFolderName(path);
            }
            retval.Add(info);
          }
        }
        catch
        {
        }
      }
      // A "*" anywhere in the list becomes null, so each publish is checked against its own stored
      // region list instead. Only publishes whose regions are all closed are returned, newest
      // first.
      if (requiredRegions != null && requiredRegions.Contains("*"))
      {
        requiredRegions = null;
      }
      return retval.Where(info => CheckRegions(info.PublishTime, requiredRegions))
                      .OrderByDescending(info => info.PublishTime).ToArray();
    }

    public long GetDataSize(DateTime publishTime, string[] selectedRegions)
    {
      var totalSize = 0L;
      // A fixed region name is always added, and Union keeps it only once if it was also selected.
      // Example: selected regions of 100 and 250 bytes plus 50 bytes for the fixed region give
      // 400. A missing marker throws.
      var regions = selectedRegions.Union(new string[] { "REGION_CRS_____" });
      foreach (var region in regions)
      {
        var regCompletePath = MakeRegionCompletePath(publishTime, region);
        string regSizeText = UTF8Encoding.UTF8.GetString(m_ObjectService.ReadFileBlock(regCompletePath));
        totalSize += long.Parse(regSizeText);
      }
      return totalSize;
    }

    public byte[] GetDataBlock(DateTime publishTime, string regionGUID, string tableName, long position)
    {
      try
      {
        string regionPath = MakeRegionPath(publishTime, regionGUID);
        var fileName = MakeFileName(tableName);
        string fullPath = Path.Combine(regionPath, fileName);
        return m_ObjectService.ReadFileBlock(fullPath, position);
      }
      catch
      {
        log.ErrorFormat("GetDataBlock({0}, {1}, {2}, {3}) has failed", publishTime,
          regionGUID == null ? "<null>" : regionGUID,
          tableName == null ? "<null>" : tableName,
          position);
        throw;
      }
    }

    protected string MakeRegionPath(DateTime publishTime, string regionGUID)
    {
      var publishPath = MakePublishFolderName(publishTime);
      return Path.Combine(publishPath, regionGUID);
    }

    protected string MakeRegionCompletePath(DateTime publishTime, string regionGUID)
    {
      return Path.Combine(MakeRegionPath(publishTime, regionGUID), VERIFY_COMPLETE_FILE);
    }

    protected static string MakeFileName(string tableName)
    {
      return tableName + ".bin";
    }

    protected static string MakePublishFolderName(DateTime time)
    {
      // Converted to UTC first, so local and UTC values of the same instant map to the same
      // folder. The time is kept to the second, so two publishes within the same second share one
      // folder.
      return PUBLISH_FOLDER_PREFIX + time.ToUniversalTime()
                            .ToString(FOLDER_TIME_FORMAT, CultureInfo.InvariantCulture);
    }

    protected static DateTime GetPublishTimeFromFolderName(string folderName)
    {
      // Drops one trailing separator, then parses the text after the last prefix and marks it as
      // UTC, which reverses MakePublishFolderName. A name without the prefix throws.
      if (folderName.Length > 0 && folderName.LastIndexOf(Path.DirectorySeparatorChar) == folderName.Length - 1)
      {
        folderName = folderName.Remove(folderName.Length - 1, 1);
      }
      var pos = folderName.LastIndexOf(PUBLISH_FOLDER_PREFIX);
      if (pos < 0)
      {
        throw DebugHelp.NEW_EXCEPTION("The published data contains an invalid folder name!");
      }
      return DateTime.SpecifyKind(DateTime.ParseExact(
                folderName.Substring(pos + PUBLISH_FOLDER_PREFIX.Length),
                FOLDER_TIME_FORMAT, CultureInfo.InvariantCulture), DateTimeKind.Utc);
    }

    protected bool CheckRegions(DateTime publishTime, string[] regionList)
    {
      // Null means the region list stored with the publish is used; if it cannot be read, the
      // publish is rejected. An empty list passes, because All is true when there are no elements.
      if (regionList == null)
      {
        try
        {
          regionList = GetRegionList(publishTime);
        }
        catch
        {
        }
      }
      return regionList != null
        && regionList.All(r => m_ObjectService.FileExists(MakeRegionCompletePath(publishTime, r)));
    }

    private const string PUBLISH_FOLDER_PREFIX = "Published_";
    private const string FOLDER_TIME_FORMAT = "yyyyMMddHHmmss";
    private const string PUBLISHED_REGIONS_FILENAME = "_PublishedRegions.json";
    private const string PUBLISH_INFO_FILENAME = "_PublishInfo.json";
    private const string VERIFY_COMPLETE_FILE = "Completed.txt";
    private ISimpleObjectService m_ObjectService;
    private bool m_bDisposeService;
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(
                          MethodInfo.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Makes publish times deserialize as UTC, which matches the UTC folder names.
    /// </summary>
    private static JsonSerializerSettings m_JsonSerializerSettings = new JsonSerializerSettings()
    {
      DateTimeZoneHandling = DateTimeZoneHandling.Utc
    };
  }
}
