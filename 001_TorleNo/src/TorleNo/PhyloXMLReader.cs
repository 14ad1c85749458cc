/*
 * Reads phyloXML, either from a file or from an element already loaded, and flattens its nested
 * clades into a list of Taxonomia records. GetTaxonomy starts one depth-first walk through
 * ExploreClade for each phylogeny under the root. The walk carries a running record that fills in
 * from class down to species, and at each recognised rank it appends that record's Copy() to a
 * shared results list. BandWidthData holds three static coefficients that GotoDefaults restores.
 */
using System.Collections.Generic;
using System.Xml.Linq;
namespace TorleNo
{
    public class PhyloXMLReader
    {
    
        XElement PhyloData;
        /// <summary>
        /// Namespace taken from the root element and put before every element name, so lookups
        /// match whatever namespace the document uses, including none.
        /// </summary>
        XNamespace PhyloNS;
        public PhyloXMLReader(string file)
        {
            XDocument phyloXML = XDocument.Load(file);
            PhyloData = phyloXML.Root;
            PhyloNS = PhyloData.Name.Namespace;

        }
        public PhyloXMLReader(System.Xml.Linq.XElement xData)
        {
            PhyloData = xData;
            PhyloNS = PhyloData.Name.Namespace;
        }
        /// <summary>
        /// ExploreClade fills this list, and each GetTaxonomy call replaces it with a new one, so a
        /// list returned earlier is left as it was.
        /// </summary>
        List<Taxonomia> results;
        /// <summary>
        /// Retrieves the taxonomy present in a phyloXML file
        /// </summary>
        public List<Taxonomia> GetTaxonomy()
        {
            results = new List<Taxonomia>();
            foreach (var phylogeny in PhyloData.Elements(PhyloNS + "phylogeny"))
            {
                // Each phylogeny starts from an empty record, so ranks found in one tree don't
                // leak into the next.
                Taxonomia taxonomy = new Taxonomia();
                ExploreClade(phylogeny, taxonomy);
            }
              
            return results;

        }
        /// <summary>
        /// recursivelly explores a clade
        /// </summary>
        void ExploreClade(XElement clade, Taxonomia currentTaxo)
        {
            foreach (var cladeElement in clade.Elements(PhyloNS + "clade"))
            {
                if(cladeElement.Element(PhyloNS + "taxonomy")!=null)
                {
                    XElement taxonomy = cladeElement.Element(PhyloNS + "taxonomy");

                    // A clade lacking either a scientific name or a rank adds nothing here, but
                    // its children are still explored below.
                    if (taxonomy.Element(PhyloNS + "scientific_name") != null && taxonomy.Element(PhyloNS + "rank") != null)
                    {

                        string scientific_name = taxonomy.Element(PhyloNS + "scientific_name").Value;
                        string rank = taxonomy.Element(PhyloNS + "rank").Value;
                        bool isTaxonomic = true;
                        switch(rank)
                        {
                            // A class rank starts a fresh record, dropping every rank set earlier
                            // in this branch.
                            case "class":
                                currentTaxo = new Taxonomia();
                                currentTaxo.Clase = scientific_name;
                                break;
                            // Setting a rank clears every rank below it, so a new order doesn't
                            // keep the previous order's family, genus or species.
                            case "order":
                                currentTaxo.Familia = "";
                                currentTaxo.Genero = "";
                                currentTaxo.Especie = "";
                                currentTaxo.Orden = scientific_name;
                                break;

                            case "family":
                                currentTaxo.Genero = "";
                                currentTaxo.Especie = "";
                                currentTaxo.Familia = scientific_name;
                                break;

                            case "genus":
                                currentTaxo.Especie = "";
                                currentTaxo.Genero = scientific_name;
                                break;

                            case "species":
                                currentTaxo.Especie = scientific_name;
                                break;

                            // Ranks outside these five add no entry and leave the record
                            // unchanged.
                            default:
                                isTaxonomic = false;
                                break;
                        }
                        if (isTaxonomic)
                        {
                            results.Add(currentTaxo.Copy());
                        }
                    }
                  
                }

                // Child clades receive the record as updated by this clade, so a species nested
                // under a genus keeps that genus, family, order and class.
                if (cladeElement.Elements(PhyloNS + "clade") != null) ExploreClade(cladeElement, currentTaxo);
            }
            
        }
    }



    public class BandWidthData
    {

        /// <summary>
        /// Process-wide mutable values; GotoDefaults sets these same three numbers back.
        /// </summary>
        public static double C1 = 1.9;
        public static double C2 = 0.06;
        public static double C3 = 0.6;

        public static void GotoDefaults()
        {
            C1 = 1.9;
            C2 = 0.06;
            C3 = 0.6;


        }

       
        
    }


}
