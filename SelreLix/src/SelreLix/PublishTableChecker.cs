/*
 * Decides which table names a publish may serve, and prepares the bytes to send for a table that
 * has no data. The constructor builds a case-insensitive set of the schema's table names, their
 * "_sig" variants and two package names. It then gzips an empty JSON array and signs that data's
 * SHA-256 hash with the given private key.
 */
namespace SelreLix
{
  using log4net;
  using PdbDataModel;
  using PdbDataModel.Entities;
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Reflection;
  using System.Security.Cryptography;
  using System.Text;

  public class PublishTableChecker
  {
    protected HashSet<string> m_ValidNames;
    protected byte[] m_EmptyTableData;
    protected byte[] m_EmptyTableSignature;

    public PublishTableChecker(string privateKey, IPdbSchema schema)
    {
      IEnumerable<string> names = schema.TableSyncOrder.Select(id => schema.GetTableOps(id).TableName);
      names = names.Union(names.Select(name => name + "_sig"));
      names = names.Union(new string[] { "_PackageData",
        "_PackageSignature"
      });
      m_ValidNames = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

      byte[] hashValue;
      using (var memoryStream = new MemoryStream())
      {
        using (var sha = SHA256.Create())
        {
          // The hash is taken over the compressed bytes, because the crypto stream sits between
          // gzip and the memory stream. Closing the writer closes gzip and the crypto stream and
          // flushes the final block; only after that are sha.Hash and the buffer complete.
          using (var cryptoStream = new CryptoStream(memoryStream, sha, CryptoStreamMode.Write))
          using (var gzip = new GZipStream(cryptoStream, CompressionLevel.Optimal))
          using (StreamWriter writer = new StreamWriter(gzip, UTF8Encoding.UTF8, 65536))
          {
            writer.Write("[]");
            writer.Close();
          }
          hashValue = sha.Hash;
          m_EmptyTableData = memoryStream.ToArray();
        }
      }
      var sigData = new PdbDataModel.PackageSignature();
      sigData.Data.ApplyOrder = 0;
      sigData.Data.UserGUID = "";
      // Set once at construction, so every empty signature carries the same time.
      sigData.Data.SignatureTime = DateTime.UtcNow;
      sigData.Data.AffectedRegion = "";
      sigData.Data.HashValue = hashValue;
      sigData.Sign(privateKey);
      m_EmptyTableSignature = UTF8Encoding.UTF8.GetBytes(sigData.ToString());
    }

    public bool IsValidTableName(string tableName)
    {
      bool result = m_ValidNames.Contains(tableName);
      if (!result)
      {
        log.InfoFormat("Invalid publish table \"{0}\" requested.", tableName);
      }
      return result;
    }

    public byte[] GetEmptyTableData(string tableName)
    {
      // Signature tables get the signed record and all other tables the compressed empty array.
      // The same arrays are returned on every call.
      if (tableName.EndsWith("_sig", StringComparison.OrdinalIgnoreCase))
      {
        return m_EmptyTableSignature;
      }
      else
      {
        return m_EmptyTableData;
      }
    }

    private static readonly ILog log = LogManager.GetLogger(
                                      MethodInfo.GetCurrentMethod().DeclaringType);
  };
}
