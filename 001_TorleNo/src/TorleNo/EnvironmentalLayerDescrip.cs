using System;
using System.Collections.Generic;
using System.Linq;
using ModestRLib.EnvLayers;

namespace TorleNo
{
    /// <summary>
    /// Clase de descripción de capa Ambiental.
    /// Esta clase se utiliza para la descripción de las capas que ya están 
    /// almacenadas en la base de datos. Por eso, únicamente incluye la información 
    /// pertinente(Nombre, descripción, fecha de creación y las variables de las que
    /// deriva).
    /// </summary>
    public class EnvironmentalLayerDescrip
    {
        #region Variables
            public string Name;
            public string Description;
            public List<string> UsedVarList = new List<string>();
            public DateTime CreationDate;
            public List<string> OrigVarList = new List<string>();
            public EnvLayerType LayerType;
        #endregion
        #region Constructores
            public EnvironmentalLayerDescrip()
            {
            }



            public EnvironmentalLayerDescrip(string Name, string Description, DateTime CreationDate, EnvLayerType LayerType, List<string> UsedVarList, List<string> OrigVarList)
            {
                this.Name = Name;            
                this.Description = Description;
                this.CreationDate = CreationDate;
                this.UsedVarList = UsedVarList;
                this.OrigVarList = OrigVarList;
                this.LayerType = LayerType;
            }

            public EnvironmentalLayerDescrip Copy()
            {
                return new EnvironmentalLayerDescrip(this.Name, this.Description, this.CreationDate,this.LayerType, this.UsedVarList.ToList(), this.OrigVarList.ToList());
            }

        #endregion
    }
}
