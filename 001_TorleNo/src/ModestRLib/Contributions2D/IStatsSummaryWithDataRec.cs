/*
 * Read-only contract for a summary that exposes Minimo, Maximo and the full ListaValores list.
 */
using System;
using System.Collections.Generic;

namespace ModestRLib.Contributions2D
{
	public interface IStatsSummaryWithDataRec
	{
		double Minimo {get;}
		double Maximo { get;}
	// -------About Array Values--------------------
		List<double> ListaValores { get;}
	}
}
