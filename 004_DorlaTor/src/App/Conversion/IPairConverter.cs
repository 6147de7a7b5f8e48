/*
 * Declares a converter contract that combines two input objects into one result.
 */
using System;
using System.Windows;
using DorlaTor.ViewModel;

namespace App.Conversion
{
    public interface IPairConverter
    {
        object Convert(object first, object second);
    }
}
