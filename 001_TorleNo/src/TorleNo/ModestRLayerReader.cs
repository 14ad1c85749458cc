/*
 * Loads a set of GeoObject3D objects by name from a folder, either from separate .gob files or
 * from a ModestRlayer.DB database in that folder. Results are keyed by the .gob file path built
 * from folder, prefix and name. The public entry point can run the load on a background task while
 * keeping the Windows Forms message loop running. The loaders run their lookups in parallel and
 * merge the results into one dictionary, and names with no file or no database entry are left out.
 */
using Xurxo;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TorleNo
{
  public class ModestRLayerReader
  {
    /// <summary>
    /// Returns an empty dictionary when Folder does not exist. In interactive mode the work runs on
    /// a task that is polled every 200 ms, with Application.DoEvents called between polls so the UI
    /// keeps handling messages. An exception in the task surfaces from Result wrapped in an
    /// AggregateException.
    /// </summary>
    public static Dictionary<string, GeoObject3D> GetGeoObject3DList(string Folder, IEnumerable<string> lista, string prefix, bool UseDBLayer, bool interactive)
    {
      if (Directory.Exists(Folder) == false)
        return new Dictionary<string, GeoObject3D>();
      if (interactive == false)
      {
        return GetGeoObject3DList(Folder, lista, prefix, UseDBLayer);
      }
      else
      {
        var puntero = new Task<Dictionary<string, GeoObject3D>>(new Func<Dictionary<string, GeoObject3D>>(() =>
                                                {
                                                  return GetGeoObject3DList(Folder, lista, prefix, UseDBLayer);
                                                }));
        puntero.Start();
        while (puntero.Wait(200) == false)
        {
          Application.DoEvents();
        }
        return puntero.Result;
      }
    }
    /// <summary>
    /// When UseDBLayer is set but ModestRlayer.DB is missing from Folder, no .gob files are tried
    /// and the result is empty.
    /// </summary>
    private static Dictionary<string, GeoObject3D> GetGeoObject3DList(string Folder, IEnumerable<string> lista, string prefix, bool UseDBLayer)
    {
      Dictionary<string, GeoObject3D> result = new Dictionary<string, GeoObject3D>();
      if (Directory.Exists(Folder) == false)
        return result;
      if (UseDBLayer)
      {
        if (File.Exists(Path.Combine(Folder, "ModestRlayer.DB")))
        {
          result = GetGeoObject3DListFromDB2(Folder, lista, prefix);
        }
      }
      else
        result = GetGeoObject3DListFromFile(Folder, lista, prefix);

      return result;
    }
    private static Dictionary<string, GeoObject3D> GetGeoObject3DListFromFile(string Folder, IEnumerable<string> lista, string prefix)
    {
      Dictionary<string, GeoObject3D> result = new Dictionary<string, GeoObject3D>();
      if (lista == null)
        return result;
      if (Directory.Exists(Folder) == false)
        return result;
      // Each worker fills its own dictionary, and only the final merge takes the lock on result,
      // so the shared dictionary is touched by one thread at a time. A name listed twice gives the
      // same key twice, and Dictionary.Add then throws, which surfaces from Parallel.ForEach as an
      // AggregateException.
      Parallel.ForEach(lista, () => new Dictionary<string, GeoObject3D>(),
                  (myRow, loop, subtotal) => // procesador de cada elemento
                  {
                    string filename = Path.Combine(Folder, prefix + myRow + ".gob");
                    if (File.Exists(filename))
                    {
                      GeoObject3D geo = GeoObject3D.Load(filename);
                      subtotal.Add(filename, geo);
                    }
                    return subtotal;
                  },
                  (rsubtotal) => // Aglutinador
                  {
                    lock (result)
                    {
                      foreach (var item in rsubtotal.Keys)
                      {
                        result.Add(item, rsubtotal[item]);
                      }
                    }
                  }
              );
      return result;
    }
    private static Dictionary<string, GeoObject3D> GetGeoObject3DListFromDB1(string Folder, IEnumerable<string> lista, string prefix)
    {
      Dictionary<string, GeoObject3D> result = new Dictionary<string, GeoObject3D>();
      if (lista == null)
        return result;
      if (Directory.Exists(Folder) == false)
        return result;
      ModestRLayerDB modestRLayerDB = new ModestRLayerDB(Path.Combine(Folder, "ModestRlayer.DB"));
      // Names are prefixed up front, and the whole list is passed to the database in a single
      // call.
      var alista = lista.Select(op => prefix + op).ToList();
      result = modestRLayerDB.GetGeoObject3DList(alista, Folder);
      return result;
    }
    private static Dictionary<string, GeoObject3D> GetGeoObject3DListFromDB2(string Folder, IEnumerable<string> lista, string prefix)
    {
      Dictionary<string, GeoObject3D> result = new Dictionary<string, GeoObject3D>();
      if (lista == null)
        return result;
      if (Directory.Exists(Folder) == false)
        return result;
      ModestRLayerDB modestRLayerDB = new ModestRLayerDB(Path.Combine(Folder, "ModestRlayer.DB"));
      Parallel.ForEach(lista, () => new Dictionary<string, GeoObject3D>(),
                  (myRow, loop, subtotal) => // procesador de cada elemento
                  {
                    // The key is the .gob path even though the object comes from the database, so
                    // callers see the same keys whichever source is used.
                    string filename = Path.Combine(Folder, prefix + myRow + ".gob");
                    var geo = modestRLayerDB.GetGeoObject3D(prefix + myRow, false);
                    if (geo != null)
                      subtotal.Add(filename, geo);
                    return subtotal;
                  },
                  (rsubtotal) => // Aglutinador
                  {
                    lock (result)
                    {
                      foreach (var item in rsubtotal.Keys)
                      {
                        result.Add(item, rsubtotal[item]);
                      }
                    }
                  }
              );
      return result;
    }
    private static Dictionary<string, GeoObject3D> GetGeoObject3DListFromDB2new(string Folder, IEnumerable<string> lista, string prefix)
    {
      Dictionary<string, GeoObject3D> result = new Dictionary<string, GeoObject3D>();
      if (lista == null)
        return result;
      if (Directory.Exists(Folder) == false)
        return result;

      string[] tmplista = lista.ToArray();
      int n = tmplista.Length;
      GeoObject3D[] tempresult = new GeoObject3D[n];
      ModestRLayerDB modestRLayerDB = new ModestRLayerDB(Path.Combine(Folder, "ModestRlayer.DB"));
      // Each iteration writes only its own array slot, so no lock is needed. The sequential loop
      // below then builds the dictionary in the original list order, and a repeated name makes Add
      // throw there.
      Parallel.For(0, n, itemindex =>
      {
        var geo = modestRLayerDB.GetGeoObject3D(prefix + tmplista[itemindex], false);
        if (geo != null)
          tempresult[itemindex] = geo;
      });

      for (int i = 0; i < n; i++)
      {
        if (tempresult[i] != null)
        {
          string filename = Path.Combine(Folder, prefix + tmplista[i] + ".gob");
          result.Add(filename,tempresult[i]);
        }
      }
      return result;
    }
  }
}
