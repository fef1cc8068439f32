/*
 * Prints a vector graphic's model matrix to the console, one line per row, by passing Row0 to Row3
 * in order to a helper that writes each row's four components.
 */
using OBNELIN.Marker.Plugin;
using OBNELIN.Marker.InternalPlugin;
using OBNELIN.Marker.Profile;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.MarkerPlugin;
using System;
using System.Windows;
using GlmSharp;

namespace CoordinateSystems
{
    class Program
    {
        static void PrintMatrix(BaseMarkableVectorGraphic vg)
        {
            Console.WriteLine("matrix:");
            var matrix = vg.MarkableConfiguration.ModelMatrix;
            PrintMatrixRow(matrix.Row0);
            PrintMatrixRow(matrix.Row1);
            PrintMatrixRow(matrix.Row2);
            PrintMatrixRow(matrix.Row3);
        }

        static void PrintMatrixRow(dvec4 row)
        {
            // The bound is 4 because dvec4 has four components; every value, the last included, is
            // followed by "; ".
            for (var i = 0; i < 4; i++)
            {
                Console.Write(row[i].ToString()+"; ");                
            }
            Console.WriteLine();
        }

    }
}
