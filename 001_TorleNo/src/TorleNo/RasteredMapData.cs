/*
 * Holds one rastered map (a sparse matrix of cells) plus the area covered per habitat type, and
 * derives totals and bounds from them. Instances come from a macro operation list, a user
 * selection, explicit values, or UnPack. Pack writes a presence flag with the matrix bytes, then a
 * count of habitat entries each as a type byte and a double. UnPack must read those fields in
 * exactly that order. Name and ID are not part of the packed bytes.
 */
using ModestRLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorleNo
{
    [Serializable]
    public class RasteredMapData
    {
        private RasteredMapSparseMatrix _RasteredMap;
        private string _Name;
        private string _ID;
        private Dictionary<PolygonType, double> _AreasPorHabitat;

        public RasteredMapSparseMatrix RasteredMap
        {
            get { return _RasteredMap; }
            set { _RasteredMap = value; }
        }
        public Dictionary<PolygonType, double> AreasPorHabitat
        {
            get { return _AreasPorHabitat; }
            set { _AreasPorHabitat = value; }
        }


        /// <summary>
        /// Used only by UnPack, which then fills the map and areas itself; Name and ID stay null.
        /// </summary>
        private RasteredMapData() { }

        /// <summary>
        /// A customizable list supplies both Name and ID; any other list can only supply a name,
        /// from its taxonomy, and leaves ID null. The map and areas stay null until set.
        /// </summary>
        public RasteredMapData(MapMacroOperationList MapMacroData)
        {
            if (MapMacroData != null)
            {
                if (MapMacroData is CustomizableMapMacroOpList)
                {
                    this._Name = (MapMacroData as CustomizableMapMacroOpList).Name;
                    this._ID = (MapMacroData as CustomizableMapMacroOpList).ID;
                }
                else
                {
                    if (MapMacroData.MapTaxonomy != null) this._Name = MapMacroData.MapTaxonomy.Especie;
                }
            }
        }

        public RasteredMapData(VisualUserSelection AreaTemplate)
        {
            if (AreaTemplate != null) this._Name = AreaTemplate.SelectionName;
        }

        public RasteredMapData(string name, RasteredMapSparseMatrix RasteredMap, Dictionary<PolygonType, double> AreasPorHabitat)
        {
            this.Name = name;
            this.RasteredMap = RasteredMap;
            this.AreasPorHabitat = AreasPorHabitat;
        }

        /// <summary>
        /// Sums every habitat's area, so areas {A: 2.5, B: 1.5} give 4.0. No dictionary counts as
        /// 0.
        /// </summary>
        public double AreaTotalOcupada
        {
            get
            {
                if (this.AreasPorHabitat == null) return 0; else return AreasPorHabitat.Values.Sum();
            }
        }

        /// <summary>
        /// True with no map, or when the habitat areas total exactly 0 (including null or empty
        /// areas) even though a map exists.
        /// </summary>
        public bool MapEmpty
        {
            get
            {
                if (this.RasteredMap == null) return true;
                else if (this.AreaTotalOcupada == 0) return true;
                else return false;
            }
        }

        public double LatitudMaxima
        {
            get
            {
                // With no map, both latitude bounds report -90, so a missing map reads as a
                // degenerate box, not an error.
                if (this.RasteredMap == null) return -90.0;
                else return RasteredMap.ZoneInMinuteCells.CoordUp;
            }
        }

        public double LatitudMinima //Sur
        {
            get
            {
                if (this.RasteredMap == null) return -90.0;
                else return RasteredMap.ZoneInMinuteCells.CoordDown;
            }
        }
        public double LongitudMaxima
        {
            get
            {
                // With no map, both longitude bounds report -180, matching the latitude fallback.
                if (this.RasteredMap == null) return -180.0;
                else return RasteredMap.ZoneInMinuteCells.CoordRight;
            }
        }

        public double LongitudMinima
        {
            get
            {
                if (this.RasteredMap == null) return -180.0;
                else return RasteredMap.ZoneInMinuteCells.CoordLeft;
            }
        }

        public byte[] Pack()
        {
            // Layout: bool hasMap, [map byte vector], int count, count × (byte type, double area).
            List<byte> outByteArray = new List<byte>();

            //RasteredData
            if (this.RasteredMap != null)
            {
                PackHelper.AddBoolToPack(outByteArray, true);
                PackHelper.AddByteVectorToPack(outByteArray, this.RasteredMap.Pack());
            }
            else
            {
                PackHelper.AddBoolToPack(outByteArray, false);
            }

            //AreasPorHabitat
            if (this.AreasPorHabitat != null)
            {
                PackHelper.AddIntToPack(outByteArray, this.AreasPorHabitat.Count);
                foreach (PolygonType tipo in this.AreasPorHabitat.Keys)
                {
                    PackHelper.AddByteToPack(outByteArray, (byte)PolygonTypeUtils.PolygonTypeToByte(tipo));
                    PackHelper.AddDoubleToPack(outByteArray, this.AreasPorHabitat[tipo]);
                }
            }
            else
            {
                // Null areas are written as a count of 0, so UnPack returns an empty dictionary,
                // not null.
                PackHelper.AddIntToPack(outByteArray, 0);
            }

            return outByteArray.ToArray();
        }

        public static RasteredMapData UnPack(byte[] data)
        {
            RasteredMapData output = new RasteredMapData();

            // Every Read call advances position past what it consumed, so reads must follow Pack's
            // order exactly.
            int position = 0;

            bool tieneMapRasterizado = PackHelper.ReadBool(data, ref position);
            // When the flag is false no map bytes follow, and RasteredMap stays null.
            if (tieneMapRasterizado)
            {
                byte[] RasteredMapTxt = PackHelper.ReadByteVector(data, ref position);
                output.RasteredMap = RasteredMapSparseMatrix.UnPack(RasteredMapTxt);
            }

            output.AreasPorHabitat = new Dictionary<PolygonType, double>();
            int countareas = PackHelper.ReadInt(data, ref position);
            for (int n = 0; n < countareas; n++)
            {
                PolygonType type = PolygonTypeUtils.ByteToPolygonType(PackHelper.ReadByte(data, ref position));
                double val = PackHelper.ReadDouble(data, ref position);
                // Dictionary.Add throws if the same habitat type appears twice in the data.
                output.AreasPorHabitat.Add(type, val);
            }


            return output;
        }

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public string ID { get => _ID; set => _ID = value; }
    }
}
