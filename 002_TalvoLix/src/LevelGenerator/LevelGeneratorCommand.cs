/*
 * Revit command that reads existing levels and level types, shows the Level Generator dialog, and
 * applies its result in one transaction. Elevations go to the view model in the project's length
 * display unit, measured from the project base point, and are converted back to internal units on
 * return. Edited levels are renamed and moved, new levels are created with type, flags, sync tags
 * and optional plan views, and any exception rolls everything back. The data classes and
 * ObservableBase carry values between command and dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix.LevelGenerator;

[Transaction(TransactionMode.Manual)]
public class LevelGeneratorCommand:IExternalCommand
{
    public Result Execute(ExternalCommandData data,ref string message,ElementSet elements)
    {
        UIApplication ui=data.Application;Document? doc=Creation.Project(data);if(doc==null)return Result.Cancelled;
        // Display unit for length; in a millimetre project toProj turns internal feet into
        // millimetres.
        ForgeTypeId internalToProject=doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
        Func<double,double> toProj=v=>UnitUtils.ConvertFromInternalUnits(v,internalToProject);
        Func<double,double> toInt=v=>UnitUtils.ConvertToInternalUnits(v,internalToProject);
        // Converts a millimetre value into project units: 3600 mm gives 3600 in a mm project, 3.6
        // in metres, about 11.81 in feet.
        Func<double,double> mm=v=>toProj(UnitUtils.ConvertToInternalUnits(v,UnitTypeId.Millimeters));
        double pbpZ=BasePoint.GetProjectBasePoint(doc).Position.Z;
        // Elevations are shown relative to the project base point: a level at 10 ft with the base
        // point at 2 ft shows 8 ft, rounded to four decimals.
        var existing=new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList()
            .Select(l=>new ExistingLevel{Id=l.Id.Value,Name=l.Name,Elevation=Math.Round(toProj(l.ProjectElevation-pbpZ),4)}).ToList();
        var types=new FilteredElementCollector(doc).OfClass(typeof(LevelType)).Cast<LevelType>().OrderBy(t=>t.Name).ToDictionary(t=>t.Name,t=>t.Id);
        var vm=new LevelGeneratorViewModel(UnitSymbol(internalToProject),existing,types.Keys.ToList(),mm(3600),mm(-50));
        // PendingAction is reset before showing, and the dialog's return value is ignored; only a
        // Create action lets the command continue.
        var window=new LevelGeneratorWindow(vm);vm.PendingAction=LevelDialogAction.None;WpfHost.ShowDialog(window,ui.MainWindowHandle,"Level Generator");
        if(vm.PendingAction!=LevelDialogAction.Create)return Result.Cancelled;
        // View family types are found before the transaction; a missing one turns into a note
        // rather than an error.
        var floorVft=FindVft(doc,ViewFamily.FloorPlan);var ceilVft=FindVft(doc,ViewFamily.CeilingPlan);var engVft=FindVft(doc,ViewFamily.StructuralPlan);
        var notes=new List<string>();
        using(Transaction tx=new(doc,"BrateRix · Create Levels"))
        {
            tx.Start();
            try
            {
                // Entries with Id 0 are skipped, and every level is resolved before any rename so
                // a deleted level fails before anything changes.
                var updates=vm.Updates.Where(u=>u.Id!=0).Select(u=>new{Update=u,Level=doc.GetElement(new ElementId(u.Id))as Level}).ToList();
                if(updates.Any(x=>x.Level==null))throw new InvalidOperationException("A level selected for editing no longer exists in this model.");
                // Two-pass rename: swapping names between levels would collide in one pass because
                // level names must be unique, so each level first takes a distinct name built from
                // its id.
                foreach(var item in updates)item.Level!.Name="DALNEVEX-TEMP-"+item.Level.Id.Value;
                foreach(var item in updates)
                {
                    item.Level!.Name=item.Update.Name;
                    double target=toInt(item.Update.Elevation)+pbpZ;
                    // Shifts by the gap to the target so the level lands there whatever its
                    // elevation base: target 20, ProjectElevation 18, Elevation += 2.
                    item.Level.Elevation+=target-item.Level.ProjectElevation;
                }
                foreach(var spec in vm.Specs)
                {
                    var level=Level.Create(doc,toInt(spec.Elevation)+pbpZ);
                    level.Name=spec.Name;
                    // The type is changed only when the chosen name is non-null and exists in the
                    // model; otherwise the new level keeps its default type.
                    if((spec.IsStructural?vm.StrLevelType:vm.ArchLevelType)is string ltName&&types.TryGetValue(ltName,out var ltId))level.ChangeTypeId(ltId);
                    // Structural levels are not building stories and vice versa; missing or
                    // read-only parameters are skipped.
                    SetBool(level,BuiltInParameter.LEVEL_IS_STRUCTURAL,spec.IsStructural);
                    SetBool(level,BuiltInParameter.LEVEL_IS_BUILDING_STORY,!spec.IsStructural);
                    SyncTags.Set(level,spec.IsStructural?SyncTags.NewStructureLevelKey():SyncTags.NewLevelKey());
                    if(!spec.IsStructural)
                    {
                        // Non-structural levels get floor and ceiling plans; structural levels get
                        // only a structural plan.
                        if(vm.FloorPlans)CreatePlan(doc,floorVft,level,"floor plan",notes);
                        if(vm.CeilingPlans)CreatePlan(doc,ceilVft,level,"ceiling plan",notes);
                    }
                    else if(vm.StructuralPlans)CreatePlan(doc,engVft,level,"structural plan",notes);
                }
                tx.Commit();
            }
            catch(Exception ex)
            {
                // Rollback discards renames and creations together; the ErrorLog result becomes
                // the message Revit shows with Failed.
                tx.RollBack();
                message=ErrorLog.Write(ex,nameof(LevelGeneratorCommand));
                return Result.Failed;
            }
        }
        // Distinct collapses repeats, so ten levels lacking a ceiling plan type yield one line.
        if(notes.Count>0)TaskDialog.Show("Level Generator","Levels created. Some views were skipped:\n• "+string.Join("\n• ",notes.Distinct()));
        return Result.Succeeded;
    }
    /// <summary>
    /// Returns the first view family type of the family, or null if the template has none.
    /// </summary>
    internal static ViewFamilyType? FindVft(Document doc,ViewFamily family)=>new FilteredElementCollector(doc)
        .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(v=>v.ViewFamily==family);
    private static void CreatePlan(Document doc,ViewFamilyType? vft,Level lv,string what,List<string> notes)
    {if(vft==null){notes.Add("No "+what+" view type in this template");return;}ViewPlan.Create(doc,vft.Id,lv.Id);}
    /// <summary>
    /// Writes the flag as integer 1 or 0, silently skipping a missing or read-only parameter.
    /// </summary>
    private static void SetBool(Element e,BuiltInParameter bip,bool v){var p=e.get_Parameter(bip);if(p!=null&&!p.IsReadOnly)p.Set(v?1:0);}
    /// <summary>
    /// Short symbols for common length units; any other unit falls back to Revit's unit label.
    /// </summary>
    private static string UnitSymbol(ForgeTypeId u)
    {
        if(u==UnitTypeId.Millimeters)return "mm";if(u==UnitTypeId.Centimeters)return "cm";if(u==UnitTypeId.Meters)return "m";
        if(u==UnitTypeId.Feet||u==UnitTypeId.FeetFractionalInches)return "ft";
        if(u==UnitTypeId.Inches||u==UnitTypeId.FractionalInches)return "in";
        return LabelUtils.GetLabelForUnit(u);
    }
}

public sealed class ExistingLevel{public string Name{get;set;}public double Elevation{get;set;}public long Id{get;set;}}
public sealed class LevelSpec{public string Name{get;set;}public double Elevation{get;set;}public bool IsStructural{get;set;}}
public sealed class LevelUpdateSpec{public long Id{get;set;}public string Name{get;set;}public double Elevation{get;set;}}
public sealed class PreviewLevel{public string Name{get;set;}public double Elevation{get;set;}public PreviewKind Kind{get;set;}public LevelRow? Row{get;set;}}

public abstract class ObservableBase : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName]string? name=null){PropertyChanged?.Invoke(this,new System.ComponentModel.PropertyChangedEventArgs(name));}
    /// <summary>
    /// Returns false and raises nothing when the value is unchanged; CallerMemberName fills in the
    /// calling property's name.
    /// </summary>
    protected bool Set<T>(ref T field,T value,[System.Runtime.CompilerServices.CallerMemberName]string? name=null){if(EqualityComparer<T>.Default.Equals(field,value))return false;field=value;Raise(name);return true;}
}
