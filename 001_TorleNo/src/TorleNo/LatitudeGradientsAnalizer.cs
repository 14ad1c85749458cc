/*
 * Builds a grid of latitude-by-longitude boxes over a rectangle or an irregular zone and, one
 * species map at a time, accumulates per box a species count and sums of range traits (occupied
 * area, extent area, patch index, latitudinal span, inverse occupied area). AddMapToLatGradients
 * derives a presence map for one species, groups its cells into boxes and latitude bands, and adds
 * the species once per box and once per band. The getters then turn these sums into per-box means,
 * per-band means and sample standard deviations. At least one map must be accepted before any
 * getter is called, since the arrays are created on the first accepted map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.Geometry;
using ClipperLib;

namespace TorleNo
{
    public class LatitudeGradientsAnalizer
    {
        private int latitudeStepWidth;
        private int longitudeStepWidth;

        /// <summary>
        /// Per latitude band, the number of added species present somewhere in the band; it is also
        /// the divisor for the band means of the list vectors.
        /// </summary>
        private int[] TotalSpeciesRichnessVector;
        /// <summary>
        /// Per latitude band, one value per counted species; a band with no species stays null.
        /// </summary>
        private List<double>[] EOOVector;
        private List<double>[] OccupancyVector;
        private List<double>[] PatchVector;
        private List<double>[] LatitudinalRangeVector;

        /// <summary>
        /// Matrices are indexed [longitude box, latitude band]. richnessMatrix counts species per
        /// box; the other five hold sums over those species and are divided by it when read.
        /// </summary>
        private double[,] richnessMatrix;
        private double[,] rarityMatrix;
        private double[,] patchMatrix;
        private double[,] AOOIndexMatrix;
        private double[,] EOOIndexMatrix;
        private double[,] latitudinalgradMatrix;

        /// <summary>
        /// Minute-cell origin of the rounded bounds, exposed through properties and not used by the
        /// calculations here.
        /// </summary>
        private int offsetX;
        private int offsetY;

        private CoordsRectangle RectangleDegreeBounds;
        private long IFactor2;

        public CoordsRectangle RectangleBounds { get => RectangleDegreeBounds; }

        public int LongitudeStepWidth { get => longitudeStepWidth;  }
        public int LatitudeStepWidth { get => latitudeStepWidth; }
        public int OffsetX { get => offsetX;  }
        public int OffsetY { get => offsetY;  }

        /// <summary>
        /// Returns the internal array itself, unlike the matrix getters, which return copies.
        /// </summary>
        public int[] getTotalSpeciesRichnessVector()
        {
            return TotalSpeciesRichnessVector;
        }



        /// <summary>
        /// Raw species counts per box, not divided, since richness is the divisor of the other
        /// matrices.
        /// </summary>
        public double[,] getRichnessMatrix()
        {
            double[,] result = (double[,])richnessMatrix.Clone();
            return result;
        }

        public double[,] getRarityMatrix()
        {
            double[,] result = (double[,])rarityMatrix.Clone();
            return getIndex(result);
        }

        public double[,] getPatchMatrix()
        {
            double[,] result = (double[,])patchMatrix.Clone();
            return getIndex(result);
        }

        public double[,] getAOOMatrix()
        {
            double[,] result = (double[,])AOOIndexMatrix.Clone();
            return getIndex(result);
        }

        public double[,] getEOOMatrix()
        {
            double[,] result = (double[,])EOOIndexMatrix.Clone();
            return getIndex(result);
        }

        public double[,] getLatitudinalRangeMatrix()
        {
            double[,] result = (double[,])latitudinalgradMatrix.Clone();
            return getIndex(result);
        }

        /// <summary>
        /// Turns per-box sums into per-species means in place by dividing by box richness; for
        /// example, AOO sums of 12 over 3 species give 4. An empty box must have a zero sum and
        /// stays 0; a nonzero sum there throws.
        /// </summary>
        private double[,] getIndex(double[,] indexmat)
        {
            for(int i = 0; i <= indexmat.GetUpperBound(0); i++)
            {
                for(int j = 0; j <= indexmat.GetUpperBound(1); j++)
                {
                    if (richnessMatrix[i, j] != 0)
                        indexmat[i, j] = indexmat[i, j] / richnessMatrix[i, j];
                    else
                    {
                        if (indexmat[i, j] != 0)
                            throw new Exception("Error GetIndex");
                        else
                            indexmat[i, j] = 0;
                    }
                }
            }

            return indexmat;
        }

        /// <summary>
        /// Mean richness per latitude band over every longitude box of the band, empty boxes
        /// included; for example, boxes 2, 0 and 4 give 2.
        /// </summary>
        public double[] getMeanRichness()
        {
            double[] result = new double[TotalSpeciesRichnessVector.Length];
            for(int j = 0; j <= richnessMatrix.GetUpperBound(1); j++)
            {
                for (int i = 0; i <= richnessMatrix.GetUpperBound(0); i++)
                {
                    result[j] = result[j] + richnessMatrix[i, j];
                }
                result[j] = result[j] / richnessMatrix.GetLength(0);
            }

            return result;
        }

        /// <summary>
        /// Sample standard deviation (n - 1) over the same boxes as getMeanRichness; a single box
        /// gives 0.
        /// </summary>
        public double[] getSDRichness()
        {
            double[] result = getMeanRichness();
            double[] sdresult = new double[TotalSpeciesRichnessVector.Length];

            for (int j = 0; j <= richnessMatrix.GetUpperBound(1); j++)
            {
                for (int i = 0; i <= richnessMatrix.GetUpperBound(0); i++)
                {
                    double temp = (richnessMatrix[i, j] - result[j]) * (richnessMatrix[i, j] - result[j]);
                    sdresult[j] = sdresult[j] + temp;
                }
                if (richnessMatrix.GetLength(0) > 1)
                    sdresult[j] = Math.Sqrt(sdresult[j] / (richnessMatrix.GetLength(0) - 1));
                else
                    sdresult[j] = 0;
            }

            return sdresult;
        }

        public double[] getMeanAOOIndex()
        {
            return getMeanIndex(AOOIndexMatrix, false);
        }
        public double[] getSDAOOIndex()
        {
            return getSDIndex(AOOIndexMatrix, false);
        }

        public double[] getMeanEOOIndex()
        {
            return getMeanIndex(EOOIndexMatrix, false);
        }
        public double[] getSDEOOIndex()
        {
            return getSDIndex(EOOIndexMatrix, false);
        }

        public double[] getMeanPatchIndex()
        {
            return getMeanIndex(patchMatrix, false);
        }
        public double[] getSDPatchIndex()
        {
            return getSDIndex(patchMatrix, false);
        }

        public double[] getMeanRarityIndex()
        {
            return getMeanIndex(rarityMatrix, false);
        }
        public double[] getSDRarityIndex()
        {
            return getSDIndex(rarityMatrix, false);
        }

        public double[] getMeanLatitudinalRangeIndex()
        {
            return getMeanIndex(latitudinalgradMatrix, false);
        }
        public double[] getSDLatitudinalRangeIndex()
        {
            return getSDIndex(latitudinalgradMatrix, false);
        }


        /// <summary>
        /// Band mean of per-box means: each box with species contributes its sum divided by its
        /// richness, and the band result averages those boxes. For example, AOO sums of 10 over 2
        /// species and 3 over 1 species give (5 + 3) / 2 = 4. Every caller passes false, so empty
        /// boxes are skipped, and a band with none gives 0.
        /// </summary>
        private double[] getMeanIndex(double[,] indexmatrix, bool includeAllCells)
        {
            double[] result = new double[TotalSpeciesRichnessVector.Length];
            for (int j = 0; j <= indexmatrix.GetUpperBound(1); j++)
            {
                int totalcells = 0;
                for (int i = 0; i <= indexmatrix.GetUpperBound(0); i++)
                {
                    if (richnessMatrix[i, j] != 0 | includeAllCells)
                    {
                        totalcells++;
                        if (richnessMatrix[i, j] > 0)
                            result[j] = result[j] + (indexmatrix[i, j] / richnessMatrix[i, j]);
                    }
                }
                if (totalcells > 0)
                    result[j] = result[j] / totalcells;
                else
                    result[j] = 0;
            }

            return result;
        }

        /// <summary>
        /// Sample standard deviation of the per-box means around getMeanIndex over the boxes with
        /// species; fewer than two boxes give 0.
        /// </summary>
        private double[] getSDIndex(double[,] indexmatrix, bool includeAllCells)
        {
            double[] result = getMeanIndex(indexmatrix, includeAllCells);
            double[] sdresult = new double[TotalSpeciesRichnessVector.Length];

            for (int j = 0; j <= indexmatrix.GetUpperBound(1); j++)
            {
                int totalcells = 0;
                for (int i = 0; i <= indexmatrix.GetUpperBound(0); i++)
                {
                    if ((richnessMatrix[i, j] != 0) | includeAllCells)
                    {
                        totalcells++;
                        double divresult = indexmatrix[i, j] / richnessMatrix[i, j];
                        double temp = (divresult - result[j]) * (divresult - result[j]);
                        sdresult[j] = sdresult[j] + temp;
                    }
                }

                if (totalcells > 1)
                    sdresult[j] = Math.Sqrt(sdresult[j] / (totalcells - 1));
                else
                    sdresult[j] = 0;
            }

            return sdresult;
        }


        public double[] getMeanOccupancyArea()
        {
            return getMeanIndex(OccupancyVector);
        }
        public double[] getSDOccupancyArea()
        {
            return getSDIndex(OccupancyVector);
        }


        public double[] getMeanEOOArea()
        {
            return getMeanIndex(EOOVector);
        }
        public double[] getSDEOOArea()
        {
            return getSDIndex(EOOVector);
        }


        public double[] getMeanLatitudinalRange()
        {
            return getMeanIndex(LatitudinalRangeVector);
        }
        public double[] getSDLatitudinalRange()
        {
            return getSDIndex(LatitudinalRangeVector);
        }


        public double[] getMeanPatchDistrib()
        {
            return getMeanIndex(PatchVector);
        }
        public double[] getSDPatchDistrib()
        {
            return getSDIndex(PatchVector);
        }


        /// <summary>
        /// Sum of the band's stored values divided by the band's species count, which grows
        /// together with the list; a band with no list gives 0. For example, values 2, 4 and 9 give
        /// 5.
        /// </summary>
        private double[] getMeanIndex(List<double>[] indexlist)
        {
            double[] result = new double[TotalSpeciesRichnessVector.Length];

            for(int i = 0; i < indexlist.Length; i++)
            {
                if (indexlist[i] != null)
                    result[i] = indexlist[i].Sum() / TotalSpeciesRichnessVector[i];
                else
                    result[i] = 0;
            }

            return result;
        }

        /// <summary>
        /// Sample standard deviation of the band's values, with n the band species count; one
        /// species or no spread gives 0.
        /// </summary>
        private double[] getSDIndex(List<double>[] indexlist)
        {
            double[] result = getMeanIndex(indexlist);
            double[] sdresult = new double[TotalSpeciesRichnessVector.Length];

            for (int i = 0; i < indexlist.Length; i++)
            {
                if (indexlist[i] != null)
                {
                    foreach (double value in indexlist[i])
                    {
                        double temp = (value - result[i]) * (value - result[i]);
                        sdresult[i] = sdresult[i] + temp;
                    }
                }
                else
                    sdresult[i] = 0;
            }

            for (int i = 0; i < sdresult.Length; i++)
            {
                if (sdresult[i] > 0 && TotalSpeciesRichnessVector[i] > 1)
                    sdresult[i] = Math.Sqrt(sdresult[i] / (TotalSpeciesRichnessVector[i] - 1d));
                else
                    sdresult[i] = 0;
            }

            return sdresult;
        }

        //----------------------------------------------------------
        List<ExPolygonF> SelectedIrregZone = null;
        List<ExPolygon> pgSelection = null;

        //Subdividir latitud en bandas horizontales de latitudStepWidth
        //Subdividir la longitud en bandas verticales de longitudStepWidth
        public LatitudeGradientsAnalizer(int latitudeWidth, int longitudeWidth, CoordsRectangle bounds = null)
        {

            // Without bounds the whole world is used, and given bounds are rounded to whole
            // degrees.
            if (bounds == null)
                bounds = new CoordsRectangle(-180d, 180d, 90d, -90d);
            else
                bounds = CoordsRectangle.From(bounds.ToPointList(), CoordsRectangleRound.RoundToDegree);



            // Both step widths must lie in 1..60, otherwise construction fails; each counts
            // presence-map cells per box along its axis.
            if ((latitudeWidth < 1) || (latitudeWidth > 60))
                throw new Exception("LatitudeGradientsAnalizer: latitudeWidth value not acceptable");
            latitudeStepWidth = latitudeWidth;

            if ((longitudeWidth < 1) || (longitudeWidth > 60))
                throw new Exception("LatitudeGradientsAnalizer: longitudeWidth value not acceptable");
            longitudeStepWidth = longitudeWidth;

            TotalSpeciesRichnessVector = null;
            SelectedIrregZone = null;

            //Calcular el offset respecto a la coord mínima
            ZoneInMinuteCells zonecells = bounds.ToZoneInMinuteCells();
            offsetX = zonecells.MinuteLeft;
            offsetY = zonecells.MinuteDown;

            RectangleDegreeBounds = bounds;
        }


        /// <summary>
        /// Variant for an irregular zone: the bounds are the zone's extent rounded to degrees, and
        /// the zone and IFactor2 are kept so presence maps are built from the polygons rather than
        /// from the rectangle.
        /// </summary>
        public LatitudeGradientsAnalizer(int latitudeWidth, int longitudeWidth, List<ExPolygonF> selectedZone, long IFactor2)
        {

            if ((latitudeWidth < 1) || (latitudeWidth > 60))
                throw new Exception("LatitudeGradientsAnalizer: latitudeWidth value not acceptable");
            latitudeStepWidth = latitudeWidth;

            if ((longitudeWidth < 1) || (longitudeWidth > 60))
                throw new Exception("LatitudeGradientsAnalizer: longitudeWidth value not acceptable");
            longitudeStepWidth = longitudeWidth;

            TotalSpeciesRichnessVector = null;

            RectangleDegreeBounds = CoordsRectangle.From(selectedZone, CoordsRectangleRound.RoundToDegree);

            //Calcular el offset respecto a la coord mínima
            ZoneInMinuteCells zonecells = RectangleDegreeBounds.ToZoneInMinuteCells();
            offsetX = zonecells.MinuteLeft;
            offsetY = zonecells.MinuteDown;
            SelectedIrregZone = selectedZone;
            this.IFactor2 = IFactor2;
            pgSelection = ExPolygonF.ExPolygonFListToExpolygonList ( selectedZone, IFactor2);
        }
        //------------------------------------------------------






        /// <summary>
        /// /Contar el número de especies con algún polígono del tipo polytypeToCount para cada celda (big pixel)
        /// </summary>
        /// <param name="mapa"></param>
        /// <param name="polytypeToCount"></param>
        /// <returns>True si ha añadido el mapa, false si no ha habido ningún cambio</returns>
        public bool AddMapToLatGradients(MapaEspecies mapa, PolygonType polytypeToCount)
        {
            HashSet<PolygonType> polytypehash = new HashSet<PolygonType>();
            polytypehash.Add(polytypeToCount);

            return AddMapToLatGradients(mapa, polytypehash);
        }

        /// <summary>
        /// Adds one species map and returns whether any of its presence cells was counted. It
        /// returns false without changes when the map's raster zone misses the bounds, when the map
        /// has none of the requested polygon types, or when no presence map is produced.
        /// </summary>
        public bool AddMapToLatGradients(MapaEspecies mapaEspecie, HashSet<PolygonType> polytypesToCount)
        {
            RasteredMapSparseMatrix mapradata = mapaEspecie.GetRasterData();

            ZoneInMinuteCells speciesZoneCells = RectangleDegreeBounds.ToZoneInMinuteCells();

            //Ajustarnos a los límites de las celdas del mapa
            ZoneInMinuteCells speciesInBoundsZoneCells = speciesZoneCells.IntersectionWith(mapradata.ZoneInMinuteCells);

            //Nueva, si no se solapa no hacer nada
            if (speciesInBoundsZoneCells == null)
                return false;


            bool hasPolyTypes = false;
            foreach (PolygonType polytype in polytypesToCount)
            {
                if (mapradata.GetPolyTypeBoundsDict().ContainsKey(polytype))
                {
                    hasPolyTypes = true;
                    break;
                }
            }

            if (!hasPolyTypes)
                return false;

            //Número de cajas (rectángulos) en vertical y horizontal
            int horizontalN = (int)Math.Ceiling(RectangleDegreeBounds.Width /longitudeStepWidth);
            int verticalN = (int)Math.Ceiling(RectangleDegreeBounds.Height / latitudeStepWidth);


            // Created once, by the first map that gets this far, and reused by every later map;
            // bounds and steps are fixed after construction, so the sizes stay the same.
            if (TotalSpeciesRichnessVector == null)
            {   
                TotalSpeciesRichnessVector = new int[verticalN];
                OccupancyVector = new List<double>[verticalN];
                EOOVector = new List<double>[verticalN];
                PatchVector = new List<double>[verticalN];
                LatitudinalRangeVector = new List<double>[verticalN];

                richnessMatrix = new double[horizontalN, verticalN];
                rarityMatrix = new double[horizontalN, verticalN];
                patchMatrix = new double[horizontalN, verticalN];
                AOOIndexMatrix = new double[horizontalN, verticalN];
                EOOIndexMatrix = new double[horizontalN, verticalN];
                latitudinalgradMatrix = new double[horizontalN, verticalN];
            }



            RichnessMapAnalizer anal;
            // The presence map covers the irregular zone when one was given, otherwise the
            // rectangle.
            if (SelectedIrregZone != null)
                anal = new RichnessMapAnalizer(60, SelectedIrregZone, IFactor2);
            else
                anal = new RichnessMapAnalizer(60, RectangleDegreeBounds);
            byte[,] presencemap = anal.GetPresenceMap(mapaEspecie.GetRasterData(), polytypesToCount,
                CountRichness.IfSpeciesIsPresentInCell, 1);


                if (presencemap == null)
                return false;


            //Generar mapa de presencia
            int j = 0;
            int i = 0;

            //Nueva -----------------------------------
            bool hasRichness = false;
            bool hasSpecies = false;
            //-----------------------------------------
            bool[,] reviewed = new bool[horizontalN, verticalN];

            // Rows (second index) are grouped into latitude bands i, and within each row the
            // columns (first index) are grouped into boxes j2.
            for (int h = 0; h <= presencemap.GetUpperBound(1); h++) //Todas las filas
            {
                int auxHorizontalN = 0;
                bool hasSpeciesRow = false;
                int j2 = 0;

                for (int hF = 0; hF <= presencemap.GetUpperBound(0); hF++) //Todas las columnas
                {
                    if (presencemap[hF, h] > 0)
                    {
                        hasRichness = true;
                        hasSpeciesRow = true;
                        hasSpecies = true;
                    }
                    auxHorizontalN++;

                    //Hay que añadir la especie a la lista
                    if (auxHorizontalN >= (longitudeStepWidth) || (((auxHorizontalN > 0) && (hF == presencemap.GetUpperBound(0)))))
                    {
                        if (hasSpeciesRow)
                        {
                            if (!reviewed[j2, i])
                            {
                                reviewed[j2, i] = true;

                                richnessMatrix[j2, i] = richnessMatrix[j2, i] + 1;
                                // Rarity adds the inverse of the occupied area, so small-range
                                // species weigh more in a box.
                                rarityMatrix[j2, i] = rarityMatrix[j2, i] + (1d / mapaEspecie.AreaOcupada);
                                patchMatrix[j2, i] = patchMatrix[j2, i] + mapaEspecie.PatchIndex;
                                AOOIndexMatrix[j2, i] = AOOIndexMatrix[j2, i] + mapaEspecie.AreaOcupada;
                                EOOIndexMatrix[j2, i] = EOOIndexMatrix[j2, i] + mapaEspecie.EOOArea;
                                latitudinalgradMatrix[j2, i] = latitudinalgradMatrix[j2, i] + Math.Abs(mapaEspecie.LatitudMaxima - mapaEspecie.LatitudMinima);
                            }

                        }

                        hasSpeciesRow = false;
                        j2++;
                        auxHorizontalN = 0;

                    }
                }
                        
                j++;

                //Nueva -----------------------------------
                if (j >= (latitudeStepWidth) || (((j > 0) && (h == presencemap.GetUpperBound(1)))))
                {
                    if (hasSpecies)
                    {
                        TotalSpeciesRichnessVector[i]++;
                        // A band's four lists are created together on its first species, so a null
                        // list means the band has no species.
                        if (OccupancyVector[i] == null)
                        {
                            OccupancyVector[i] = new List<double>();
                            PatchVector[i] = new List<double>();
                            LatitudinalRangeVector[i] = new List<double>();
                            EOOVector[i] = new List<double>();
                        }

                        OccupancyVector[i].Add(mapaEspecie.AreaOcupada);
                        EOOVector[i].Add(mapaEspecie.EOOArea);
                        PatchVector[i].Add(mapaEspecie.PatchIndex);
                        LatitudinalRangeVector[i].Add(Math.Abs(mapaEspecie.LatitudMaxima - mapaEspecie.LatitudMinima));
                    }

                    hasSpecies = false;
                    i++;
                    j = 0;
                }
            }


            return hasRichness;

        }
    }
}
