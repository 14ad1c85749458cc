using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using ModestRLib.Geometry;

namespace TorleNo
{
    /// <summary>
    /// Nodo de selección de shape: una fila de la tabla Polygons de una BD de selecciones (ModestRSelectionsDB).
    /// Los datos de la selección (blob data) y del preview (blob Preview) se cargan de la BD sólo cuando se piden.
    /// </summary>
    public class MRSelectionNode
    {
        /// <summary>
        /// Forma de nombrar un shape: ruta completa, ruta corta o sólo su nombre
        /// </summary>
        public enum NameMode
        {
            Full,
            Short,
            Single
        }

        private ModestRSelectionsDB _DB;

        public long Clave = ModestRSelectionsDB.NODONIVELCERO;
        public long Padre = ModestRSelectionsDB.NODONIVELCERO;
        public string Nombre = "";
        public string Descripcion = "";
        public bool TieneSeleccion = false;
        public bool SelectChildsWhenSelecting = false;
        public bool CargarPreviewDeSubs = false;
        public bool UseDefaultPreview = false;
        public CoordsRectangle PreviewInitCoords = null;

        private List<ExPolygonF> selectionData = null;
        private bool selectionDataLoaded = false;
        private List<ExPolygonF> previewData = null;
        private bool previewLoaded = false;
        private readonly object cargaLock = new object();

        public MRSelectionNode(ModestRSelectionsDB db)
        {
            _DB = db;
        }

        /// <summary>
        /// BD de selecciones a la que pertenece el nodo
        /// </summary>
        public ModestRSelectionsDB DB
        {
            get { return _DB; }
        }

        /// <summary>
        /// Retorna los datos de la selección, leyéndolos de la BD la primera vez
        /// </summary>
        /// <returns>lista de polígonos o null si el nodo no tiene selección</returns>
        public List<ExPolygonF> GetSelectionData()
        {
            lock (cargaLock)
            {
                if (!selectionDataLoaded)
                {
                    if (TieneSeleccion && _DB != null && Clave != ModestRSelectionsDB.NODONIVELCERO)
                        selectionData = (List<ExPolygonF>)_DB.GetSelectionData(Clave);
                    selectionDataLoaded = true;
                }
                return selectionData;
            }
        }

        /// <summary>
        /// Asigna los datos de la selección del nodo (no los guarda en la BD)
        /// </summary>
        public void SetSelectionData(List<ExPolygonF> data)
        {
            lock (cargaLock)
            {
                selectionData = data;
                selectionDataLoaded = true;
                TieneSeleccion = (data != null);
            }
        }

        /// <summary>
        /// Lee los datos de la selección guardados con el formato anterior a la versión 4 de la BD
        /// </summary>
        public List<ExPolygonF> OLDGetSelectionDataParaUpdateaV4()
        {
            if (!TieneSeleccion || _DB == null) return null;
            return _DB.OLDGetSelectionDataParaUpdateaV4(Clave) as List<ExPolygonF>;
        }

        /// <summary>
        /// Retorna los datos del preview específico del nodo, leyéndolos de la BD la primera vez
        /// </summary>
        /// <returns>lista de polígonos o null si el nodo no tiene preview propio</returns>
        public List<ExPolygonF> GetPreview()
        {
            lock (cargaLock)
            {
                if (!previewLoaded)
                {
                    if (_DB != null && Clave != ModestRSelectionsDB.NODONIVELCERO && _DB.GetNodo(Clave) != null)
                        previewData = (List<ExPolygonF>)_DB.GetPreview(Clave);
                    previewLoaded = true;
                }
                return previewData;
            }
        }

        /// <summary>
        /// true si el nodo tiene un preview propio guardado
        /// </summary>
        public bool SpecificPreviewExists()
        {
            List<ExPolygonF> preview = GetPreview();
            return preview != null && preview.Count > 0;
        }

        /// <summary>
        /// true si el nodo tiene coordenadas iniciales de preview (la BD guarda ceros cuando no las tiene)
        /// </summary>
        public bool HasPreviewInitCoords()
        {
            return PreviewInitCoords != null && PreviewInitCoords.Width > 0 && PreviewInitCoords.Height > 0;
        }

        /// <summary>
        /// Nombre corto para el R Wizard: nombre del padre, separador y nombre del nodo
        /// (sólo el nombre si el nodo cuelga de la raíz)
        /// </summary>
        /// <param name="sep">separador de niveles</param>
        public string GetRWShortName(string sep)
        {
            if (Padre == ModestRSelectionsDB.NODONIVELCERO || _DB == null) return Nombre;
            string nombrePadre = _DB.GetNameOfKey(Padre, false);
            if (string.IsNullOrEmpty(nombrePadre)) return Nombre;
            return nombrePadre + sep + Nombre;
        }

        public override string ToString()
        {
            return Nombre;
        }

        /// <summary>
        /// Retorna los nodos de la lista cuyos polígonos contienen al menos minSamples muestras del mapa
        /// </summary>
        /// <param name="nodos">nodos candidatos</param>
        /// <param name="mapa">mapa con las muestras</param>
        /// <param name="minSamples">mínimo de muestras que debe contener cada nodo</param>
        /// <param name="onlyValidSamples">contar sólo las muestras válidas?</param>
        /// <param name="onlyDistinctSamples">contar una sola vez las muestras con las mismas coordenadas?</param>
        /// <param name="externCancel">objeto de cancelación externa</param>
        /// <returns>lista de nodos con muestras, null si se cancela o no hay datos</returns>
        public static List<MRSelectionNode> GetPreselectionsWithSamples(List<MRSelectionNode> nodos, MapMacroOperationList mapa, int minSamples,
            bool onlyValidSamples, bool onlyDistinctSamples, ref TaskUtils.ExternCancelation externCancel)
        {
            if (nodos == null || mapa == null) return null;
            List<PointF> muestras = mapa.GetAllSamples(onlyValidSamples);
            if (muestras == null) return null;
            if (onlyDistinctSamples) muestras = muestras.Distinct().ToList();

            TaskUtils.ExternCancelation lexternCancel = externCancel;
            List<MRSelectionNode> result = new List<MRSelectionNode>();
            Parallel.ForEach(nodos, (nodo, loopstate) =>
            {
                if (lexternCancel != null && lexternCancel.Cancel)
                {
                    loopstate.Stop();
                    return;
                }
                List<ExPolygonF> polys = nodo.GetSelectionData();
                if (polys == null || polys.Count == 0) return;
                CoordsRectangle rect = CoordsRectangle.From(polys, CoordsRectangleRound.None);
                int cuenta = 0;
                foreach (PointF p in muestras)
                {
                    if (p.X < rect.Left || p.X > rect.Right || p.Y < rect.Down || p.Y > rect.Up) continue;
                    if (GeometryUtils.PointIsInPolygon(p, polys)) cuenta++;
                    if (cuenta >= minSamples) break;
                }
                if (cuenta >= minSamples && cuenta > 0)
                {
                    lock (result)
                    {
                        result.Add(nodo);
                    }
                }
            });
            if (lexternCancel != null && lexternCancel.Cancel) return null;
            // mismo orden que la lista de entrada
            HashSet<MRSelectionNode> conMuestras = new HashSet<MRSelectionNode>(result);
            return nodos.Where(n => conMuestras.Contains(n)).ToList();
        }

        /// <summary>
        /// Agrupa los nodos cuyos shapes se tocan o están a menos de una distancia dada
        /// </summary>
        /// <param name="nodos">nodos a agrupar</param>
        /// <param name="externCancel">objeto de cancelación externa</param>
        /// <param name="minimaldistanceThreshoold">distancia máxima (en grados) para considerar contiguos dos shapes</param>
        /// <returns>lista de grupos de nodos contiguos</returns>
        public static List<HashSet<MRSelectionNode>> GroupByContiguousShapes(List<MRSelectionNode> nodos, ref TaskUtils.ExternCancelation externCancel, double minimaldistanceThreshoold)
        {
            List<HashSet<MRSelectionNode>> result = new List<HashSet<MRSelectionNode>>();
            if (nodos == null || nodos.Count == 0) return result;

            Dictionary<List<ExPolygonF>, MRSelectionNode> nodoDeShape = new Dictionary<List<ExPolygonF>, MRSelectionNode>();
            foreach (MRSelectionNode nodo in nodos)
            {
                List<ExPolygonF> polys = nodo.GetSelectionData();
                if (polys == null || polys.Count == 0 || nodoDeShape.ContainsKey(polys))
                    result.Add(new HashSet<MRSelectionNode>() { nodo });
                else
                    nodoDeShape.Add(polys, nodo);
            }
            if (nodoDeShape.Count == 0) return result;

            List<HashSet<List<ExPolygonF>>> grupos = ExPolygonF.GroupByContiguousShapes(nodoDeShape.Keys.ToList(), ref externCancel, minimaldistanceThreshoold);
            if (grupos == null) return result;
            foreach (HashSet<List<ExPolygonF>> grupo in grupos)
            {
                result.Add(new HashSet<MRSelectionNode>(grupo.Select(s => nodoDeShape[s])));
            }
            return result;
        }
    }
}
