/*
 * Compares two lists of named panels with their modules, ignoring the order of the lists and of
 * each panel's modules.
 */
using Braroro.Calvavia.TC.LCSEngine.Dto.LaneManagement;
using System.Collections.Generic;
using System.Linq;

public static class MatrixExtensions
{
    public static bool IsEqual(this List<(string name,Panel panel,List<Module> modules)> a,List<(string name, Panel panel, List<Module> modules)> b)
    {
        if (a.Count != b.Count) return false;

        var check = true;

        // Sorting both by Lcs Guid pairs entries by index; names are not compared, and two empty
        // lists count as equal.
        var aOrdered=a.OrderBy(x=>x.panel.Lcs.Guid).ToList();
        var bOrdered=b.OrderBy(x=>x.panel.Lcs.Guid).ToList();

        var i = 0;

        foreach (var element in aOrdered)
        {
            check = (element.panel.Lcs.Guid == bOrdered[i].panel.Lcs.Guid);
            //modules check
            check = check &&
                element.modules.OrderBy(x=>x.ModuleId).SequenceEqual(
                    bOrdered[i].modules.OrderBy(m=>m.ModuleId));

            if (!check) return check;
            i++;
        }
        return check;
    }
}
