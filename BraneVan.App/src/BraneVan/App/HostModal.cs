/*
 * Define the dialog results, button sets, icons and default button that the window's message boxes
 * use.
 */
namespace BraneVan.App;

internal enum DialogResult:int{Cancel=0,OK=1,Yes=2,No=3}
internal enum MessageBoxButtons:int{OK=0,YesNo=1}
internal enum MessageBoxIcon:int{Error=0,Warning=1,Question=2}
internal enum MessageBoxDefaultButton:int{Button2=0}
