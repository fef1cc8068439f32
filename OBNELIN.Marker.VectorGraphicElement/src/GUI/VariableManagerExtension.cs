/*
 * Fills a context menu with items that insert a %-prefixed token into a TextBox at its caret. The
 * items are either one per variable of a scope, wrapped in parentheses, or a fixed set of
 * single-letter date, time and counter placeholders split into groups by separators. Both builders
 * return whether the menu holds any items, and that count also includes items added before the
 * call.
 */
using System.Linq;
using System.Windows.Controls;
using OBNELIN.Marker.Assets;
using OBNELIN.Marker.Common.VariableManager;

namespace OBNELIN.Marker.VectorGraphicElement.GUI {
  public static class VariableManagerExtension {
    /// <summary>
    /// Returns false without touching the menu for a null manager or an empty scope name. Names are
    /// sorted with the default string comparer, so their order follows the current culture; a
    /// variable X inserts %(X).
    /// </summary>
    public static bool CreateVariableMenu(this IVariableManager variableManager, ItemCollection contextMenu, string variableScopeName, TextBox target) {
      if (variableManager is null || string.IsNullOrEmpty(variableScopeName)) return false;

      var variables = variableManager.GetVariables(variableScopeName);
      var variableNames = variables.Keys.OrderBy(x => x).ToArray();
      foreach (var variableName in variableNames.OrderBy(x => x)) {
        CreateMenuItem(contextMenu, target, variableName, $"({variableName})");
      }

      return contextMenu.Count > 0;
    }

    /// <summary>
    /// With a non-null manager, items are always added, so the result is true.
    /// </summary>
    public static bool CreatePlaceHolderMenu(this IVariableManager variableManager, ItemCollection contextMenu, TextBox target) {
      if (variableManager is null) return false;
      //Time
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatSeconds, "F");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatMinutes, "N");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatHour011, "h");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatHour023, "H");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatTimeHHMM, "T");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatTimeHHMMSS, "t");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatAmPm, "P");
      // A null header adds a separator between placeholder groups.
      CreateMenuItem(contextMenu, target, null);
      //Date
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatDate, "c");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatDateAndTime, "C");
      CreateMenuItem(contextMenu, target, null);
      //Weekday
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatDayOfWeekAbbr, "A");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatDayOfWeekFromSunday, "W");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatDayOfWeekFromMonday, "w");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatDayOfMonth, "D");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatDayOfYear, "J");
      CreateMenuItem(contextMenu, target, null);
      //Weeks
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatWeekStarting0101, "R");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatWeekStarting0101TwoDigits, "S");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatWeekStartingFirstThursday, "r");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatWeekStartingFirstThursdayTwoDigits, "s");
      CreateMenuItem(contextMenu, target, null);
      //Months
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatMonthAbbr, "B");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatMonthCode, "K");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatMonth, "M");
      CreateMenuItem(contextMenu, target, null);
      // Years
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatYearLastDigit, "L");
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatYearTwoDigits, "Y");
      CreateMenuItem(contextMenu, target, null);
      CreateMenuItem(contextMenu, target, GUIResources.PlaceHolderFormatIncrementalNumber, "O");

      return contextMenu.Count > 0;
    }

    /// <summary>
    /// An empty or null header yields a Separator and ignores the token. Any other header needs a
    /// non-null token, because the click handler reads its length.
    /// </summary>
    private static void CreateMenuItem(ItemCollection contextMenu, TextBox target, string header, string token = null) {
      if (string.IsNullOrEmpty(header)) contextMenu.Add(new Separator());
      else {
        var item = new MenuItem() {
          Header = header,
          Margin = new System.Windows.Thickness(0),
          Padding = new System.Windows.Thickness(0, 2, 0, 2),
        };
        // Inserts at CaretIndex, then moves the caret past the '%' and the token. For example,
        // text 'AB' with caret 1 and token 'F' gives 'A%FB' with caret 3.
        item.Click += (s, e) => {
          int pos = target.CaretIndex;
          target.Text = target.Text.Insert(pos, $"%{token}");
          target.CaretIndex = pos + token.Length + 1;
        };
        contextMenu.Add(item);
      }
    }
  }
}
