/*
 * Detects installed Revit products, finds running Revit processes and handles files that a Revit
 * session uses. The product list is built once from the add-in utility's installed products, each
 * turned into a year version by GetValidRevitProductInfo, and every version lookup then reuses it.
 * Other helpers test a file lock by moving the file onto itself, format seconds as text, and find
 * or delete a project's newest numbered backup.
 */
using TorleTor.OpenRevitOleStorage.StructuredStorage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.RevitAddIns;
using Microsoft.Win32;

namespace TorleTor.RevitTool
{
  public class RevitTool
  {
    #region 版本相关
    //捕获的Revit版本信息缓存
    private static List<RevitProductInfo> _allRevitProducts;

    /// <summary>
    /// The list is built on the first call and kept in a static field for the life of the process,
    /// so Revit versions installed afterwards are not seen; products with no derivable year are
    /// dropped.
    /// </summary>
    public static List<RevitProductInfo> GetAllRevitProducts()
    {
      if (_allRevitProducts == null)
      {
        _allRevitProducts = new List<RevitProductInfo>();
        List<RevitProduct> all = RevitProductUtility.GetAllInstalledRevitProducts();
        foreach (RevitProduct product in all)
        {
          RevitProductInfo infoTemp = GetValidRevitProductInfo(product);
          if (infoTemp != null)
          {
            _allRevitProducts.Add(infoTemp);
          }
        }
      }
      return _allRevitProducts;
    }

    private static RevitProductInfo GetValidRevitProductInfo(RevitProduct product)
    {
      // A product with a name is decided by the name alone: the earliest year from 2014 to 2029
      // that it contains becomes the version, and a name with no such year gives null without
      // trying the other rules.
      if (!string.IsNullOrEmpty(product.Name) && !string.IsNullOrWhiteSpace(product.Name))
      {
        for (int year = 2014; year < 2030; year++)
        {
          string strYear = year.ToString();
          if (product.Name.Contains(strYear))
          {
            return new RevitProductInfo(product.Name, strYear, product.InstallLocation);
          }
        }
        return null;
      }
      // Without a name, a known add-in folder path supplies the year and the registry supplies the
      // install folder; a year with no registry location moves on to later years.
      if (!string.IsNullOrEmpty(product.AllUsersAddInFolder) && !(product.AllUsersAddInFolder).Contains("Unknown"))
      {
        for (int year = 2014; year < 2030; year++)
        {
          string strYear = year.ToString();
          if ((product.AllUsersAddInFolder).Contains(strYear))
          {
            string strName = "Revit " + strYear;
            string strLocation = GetRevitInstallLocationByRegisty(strYear);
            if (!string.IsNullOrEmpty(strLocation))
            {
              return new RevitProductInfo(strName, strYear, strLocation);
            }
          }
        }
        return null;
      }
      string strProductCode = product.ProductCode.ToString();
      if (!string.IsNullOrEmpty(strProductCode))
      {
        // As a last resort, a product code containing "-1800-" gives year 2018 and the name "Revit
        // 2018", checked for 14 through 29.
        for (int year = 14; year < 30; year++)
        {
          string strKey = "-" + year.ToString() + "00-";
          if ((strProductCode).Contains(strKey))
          {
            string strTempYear = "20" + year.ToString();
            string strName = "Revit " + strTempYear;
            string strLocation = GetRevitInstallLocationByRegisty(strTempYear);
            if (!string.IsNullOrEmpty(strLocation))
            {
              return new RevitProductInfo(strName, strTempYear, strLocation);
            }
          }
        }
      }
      return null;
    }

    private static string GetRevitInstallLocationByRegisty(string strVersion)
    {
      // A missing key returns empty; a missing InstallationLocation value comes back null, which
      // callers treat the same way through IsNullOrEmpty.
      string strKeyOld = "SOFTWARE\\Autodesk\\Revit\\" + strVersion + "\\REVIT-05:0804";
      RegistryKey key = Registry.LocalMachine.OpenSubKey(strKeyOld);
      if (key != null)
      {
        string strRevitDir = (string)key.GetValue("InstallationLocation");
        key.Close();
        return strRevitDir;
      }
      return "";
    }

    /// <summary>
    /// Returns the first cached product whose name contains the given text, so "2018" matches
    /// "Revit 2018"; an empty string matches the first product, and no match returns null.
    /// </summary>
    public static RevitProductInfo GetRevitProductInfo(string revitVersion)
    {
      List<RevitProductInfo> infos = GetAllRevitProducts();
      foreach (RevitProductInfo info in infos)
      {
        if (info.Name.Contains(revitVersion))
        {
          return info;
        }
      }
      return null;
    }
    #endregion

    /// <summary>
    /// 判断文件是否被占用
    /// </summary>
    /// <param name="strfile"></param>
    /// <returns></returns>
    public static bool IsFileHasBeenOpend(string strfile)
    {
      // Any exception counts as in use, including a missing file or denied access, so false only
      // means the move onto itself succeeded.
      try
      {
        File.Move(strfile, strfile); //this line of code will raise exception if file exists & locked.
        return false;
      }
      catch (System.Exception e)
      {
        string errorMsg = e.Message;
        return true;
      }
    }

    /// <summary>
    /// 获取所有正在运行的Revit
    /// </summary>
    /// <returns></returns>
    public static List<Process> GetAllRunningRevit()
    {
      //Revit.exe
      List<Process> revits = new List<Process>();
      Process[] plist = Process.GetProcesses();
      foreach (Process p in plist)
      {
        // ProcessName carries no .exe extension, so this matches revit.exe in any letter case.
        if (p.ProcessName.ToLower() == "revit")
        {
          revits.Add(p);
        }
      }
      return revits;
    }

    /// <summary>
    /// 获取指定版本的Revit
    /// </summary>
    /// <param name="revitVersion"></param>
    /// <returns></returns>
    public static Process GetRunningRevit(string revitVersion)
    {
      // The first Revit process whose major version ends the requested string wins.
      Process[] plist = Process.GetProcesses();
      foreach (Process p in plist)
      {
        if (p.ProcessName.ToLower() == "revit")
        {
          // Reading MainModule can throw for processes of another bitness or access level; such
          // a process is passed over.
          string currVersion;
          try
          {
            currVersion = p.MainModule.FileVersionInfo.ProductMajorPart.ToString();
          }
          catch (Exception)
          {
            continue;
          }
          // 2021 ends with 21 (Revit 2021's major version) but not with 20 (Revit 2020's).
          if (revitVersion.EndsWith(currVersion))
          {
            return p;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// 将秒传换成时间格式(X时X分X秒)
    /// </summary>
    public static string GetTimeString(int time)
    {
      int totaltime = time;
      string hourString = "";
      string minuteString = "";
      string secondString = "";

      // Example: 3725 seconds gives 1 hour, then 3725 % 3600 / 60 = 2 minutes and 5 seconds,
      // "1小时2分钟5秒".
      int hours = totaltime / 3600;//得到时

      //1 X时X分X秒
      if (hours > 0)
      {
        hourString = hours + "小时";
        int minutes = totaltime % 3600 / 60;//得到分
        minuteString = minutes.ToString() + "分钟";
        int seconds = totaltime % 3600 % 60;//得到秒
        secondString = seconds.ToString() + "秒";
        return hourString + minuteString + secondString;
      }
      //2 X分X秒
      int minu = totaltime / 60;
      // 125 gives "2分钟5秒"; anything under 60 seconds, including zero or negative input, falls
      // through to plain seconds such as "59秒".
      if (minu > 0)
      {
        minuteString = minu + "分钟";
        int seconds = totaltime % 60;//得到秒
        secondString = seconds.ToString() + "秒";
        return minuteString + secondString;
      }
      //3 X秒
      return totaltime + "秒";
    }

    /// <summary>
    /// 查询最新一个备份的Revit文件全名
    /// </summary>
    /// <param name="fileFullName"></param>
    /// <returns></returns>
    public static string SearchNewestRevitBackFile(string fileFullName)
    {
      // Returns an empty string when the project file is missing or no backup is found.
      if (!File.Exists(fileFullName))
      {
        return "";
      }
      string strFolder = Path.GetDirectoryName(fileFullName);
      string strName = Path.GetFileNameWithoutExtension(fileFullName);
      string strExtension = Path.GetExtension(fileFullName);
      DirectoryInfo dirInfo = new DirectoryInfo(strFolder);
      FileInfo[] backInfos = dirInfo.GetFiles("*" + strExtension);
      string strMaxBack = "";
      string backFileFullName = "";
      foreach (FileInfo info in backInfos)
      {
        string strTempName = info.Name;
        // For proj.rvt, proj.0003.rvt loses "proj." and its last extension, leaving "0003"; the
        // project file itself leaves "rvt", which has no period and is skipped.
        if (strTempName.Contains(strName + "."))
        {
          strTempName = strTempName.Remove(0, strName.Length + 1);
          int lastPeriod = strTempName.LastIndexOf('.');
          if (lastPeriod >= 0)
          {
            strTempName = strTempName.Substring(0, lastPeriod);
            // Only four digits make a backup number, so a file like proj.copy.rvt is no backup.
            if (strTempName.Length == 4 && strTempName.All(char.IsDigit))
            {
              // Four-digit strings compare in numeric order, so 0003 replaces 0002 as the newest.
              if (strMaxBack.CompareTo(strTempName) < 0)
              {
                strMaxBack = strTempName;
                backFileFullName = info.FullName;
              }
            }
          }
        }
      }
      return backFileFullName;
    }

    /// <summary>
    /// 删除最新版本备份
    /// </summary>
    /// <param name="fileFullName"></param>
    public static void DeleteLastRevitBackFile(string fileFullName)
    {
      // Any failure while searching or deleting is swallowed, and nothing is deleted when no
      // backup exists because File.Exists is false for an empty path.
      try
      {
        string strNewestBackFile = SearchNewestRevitBackFile(fileFullName);
        if (File.Exists(strNewestBackFile))
        {
          File.Delete(strNewestBackFile);
        }
      }
      catch { }
    }
  }
}
