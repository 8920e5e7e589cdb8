/*
 * Serves an ISimpleObjectService from a folder on local disk and hands it to the base publisher,
 * which the constructor tells to dispose it. Every path given to the service is relative and is
 * joined to the root path, so the publisher's folder layout becomes subfolders of that root. Reads
 * return at most GetBlockSize bytes, and each write rewrites the file from a position and cuts off
 * whatever followed.
 */
namespace SelreLix
{
  using System;
  using System.IO;
  using System.Reflection;

  public class LocalFolderPublisher : ObjectServicePublisher
  {
    public LocalFolderPublisher(string location)
      : base(new ObjectService(location), true)
    {
    }

    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(
                          MethodInfo.GetCurrentMethod().DeclaringType);

    protected class ObjectService : ISimpleObjectService
    {
      public ObjectService(string location)
      {
        m_RootPath = location;
      }

      ~ObjectService()
      {
        Dispose(false);
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }

      /// <summary>
      /// The service holds no unmanaged resources, so the explicit path and the finalizer path both
      /// do nothing.
      /// </summary>
      public virtual void Dispose(bool bDisposing)
      {
      }

      public int GetBlockSize()
      {
        // 0x00040000 is 262144 bytes, the largest block that ReadFileBlock returns in one call.
        const int BLOCK_SIZE = 0x00040000;
        return BLOCK_SIZE;
      }

      public bool FileExists(string virtualFilePath)
      {
        return File.Exists(Path.Combine(m_RootPath, virtualFilePath));
      }

      public byte[] ReadFileBlock(string virtualFilePath, long position = -1)
      {
        // A negative position, including the default, reads from the start of the file.
        if (position < 0)
        {
          position = 0;
        }
        byte[] rawData;
        try
        {
          using (var stream = File.Open(Path.Combine(m_RootPath, virtualFilePath), FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            stream.Position = position;
            // Example: reading a 600000-byte file at position 524288 leaves 75712 bytes, which is
            // less than a block, so exactly 75712 bytes are returned. At or past the end the
            // result is null, not an empty array.
            var availableData = stream.Length - position;
            if (availableData > 0)
            {
              int toRead = availableData > GetBlockSize() ? GetBlockSize() : (int)availableData;
              rawData = new byte[toRead];
              if (toRead != stream.Read(rawData, 0, toRead))
              {
                throw new IOException("Could not read available data!");
              }
            }
            else
            {
              rawData = null;
            }
          }
        }
        catch
        {
          throw;
        }
        return rawData;
      }

      public void WriteFileBlock(string virtualFilePath, byte[] buffer, int offset = 0, int count = -1, long position = -1)
      {
        if (position < 0)
        {
          position = 0;
        }
        if (offset < 0 || offset > buffer.Length)
        {
          throw new ArgumentOutOfRangeException("offset");
        }
        if (count < 0)
        {
          count = buffer.Length - offset;
        }
        else if (count > buffer.Length - offset)
        {
          throw new ArgumentOutOfRangeException("count");
        }
        var fullPath = Path.Combine(m_RootPath, virtualFilePath);
        // Creates any missing parent folders, so a write can go into a new publish or region
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        using (var stream = File.Open(fullPath, FileMode.OpenOrCreate, FileAccess.Write))
        {
          stream.Position = position;
          stream.Write(buffer, offset, count);
          // Cuts the file at the end of the written range, so a later write at an earlier position
          // drops every byte after it.
          if (stream.Length > stream.Position)
          {
            stream.SetLength(stream.Position);
          }
          stream.Close();
        }
      }

      public string[] GetDirectories()
      {
        // Names relative to the root, as the other paths given to this service are.
        return Array.ConvertAll(Directory.GetDirectories(m_RootPath), Path.GetFileName);
      }

      public void DeleteDirectory(string directoryName)
      {
        Directory.Delete(Path.Combine(m_RootPath, directoryName), true);
      }

      protected string m_RootPath;
    }
  }
}
