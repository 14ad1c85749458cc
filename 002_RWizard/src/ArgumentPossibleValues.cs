using System;
using System.Collections;

namespace RWizard
{
    [Serializable]
    public class ArgumentPossibleValues
    {
        #region class members

        public bool MultiSelect = false;
        public ArrayList ArgumentValues = new ArrayList();

        #endregion

        #region constructor

        /// <summary>
        /// Standard overloaded constructor
        /// </summary>
        /// <param name="MultiSelect">Determines whether more than one value can be selected</param>
        /// <param name="ArgumentValues">ArrayList containing possible values of the argument in string format</param>
        public ArgumentPossibleValues(bool MultiSelect, ArrayList ArgumentValues)
        {
            this.MultiSelect = MultiSelect;
            this.ArgumentValues = ArgumentValues;
        }

        #endregion
    }
}
