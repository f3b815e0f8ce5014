/*
 * Builds the add-in's ribbon tab when the host application starts, and defines one command that
 * adds lintel or jamb boxes to a picked straight wall. OnStartup hooks unhandled-error logging and
 * creates the tab, accepting one that already exists. A license check then decides whether a Login
 * button appears and which icon Manage License shows, and seven more panels are filled in a fixed
 * order. Every button goes through ButtonData, which binds the command class and an availability
 * class, and ConfigureButton, which sets the tooltip and loads 32 and 16 pixel icons from embedded
 * PNG resources. The wall command picks a wall, asks for lintel or jamb, takes geometry from the
 * wall's location line and bounding box, and creates DirectShape boxes inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace TalvoLix
{
    /// <summary>
    /// External application entry point. All ribbon construction happens in OnStartup, and
    /// OnShutdown does nothing.
    /// </summary>
    public sealed class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            // Called before any ribbon work, so whatever it installs is already in place for the
            // rest of startup.
            ErrorLog.HookUnhandled();

            try
            {
                // Every CreateRibbonPanel call below passes this same tab name, so the strings
                // must match exactly or a panel would go to another tab.
                application.CreateRibbonTab("BrateRix");
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // The tab already exists.
            }

            // Path of this add-in's assembly file. Each PushButtonData gets it so the host loads
            // the command classes from this file.
            string assembly = typeof(App).Assembly.Location;

            // License check: without a valid license the Account panel also gets a Login button
            // and the Manage License button shows a different icon.
            RibbonPanel accountPanel = application.CreateRibbonPanel("BrateRix", "Account");

            bool licenseOk;
            // A throw from the license check is logged and treated as unlicensed, so startup
            // carries on and the ribbon is still built.
            try { licenseOk = LicenseGate.Verify(); }
            catch (Exception ex) { ErrorLog.Write(ex, "Startup license check"); licenseOk = false; }

            if (!licenseOk)
            {
                AddButton(accountPanel, assembly,
                    "LicenseLogin", "Login", typeof(LicenseLoginCmd),
                    "Sign in to verify your BrateRix license.", "login_A_user_64");
            }

            // Both branches give this button an explicit icon, so its dictionary entry, if any, is
            // never used.
            AddButton(accountPanel, assembly, "ManageLicense", "Manage\nLicense", typeof(ManageLicenseCmd),
                "View license status and remaining time.", licenseOk ? "01_manage_license" : "circle_settings");

            // === 1. General Tools ===
            AddGeneralTools(application.CreateRibbonPanel("BrateRix", "General Tools"), assembly);

            // === 2. Structure Tools ===
            AddStructureTools(application.CreateRibbonPanel("BrateRix", "Structure Tools"), assembly);

            // === 3. Architecture Tools ===
            RibbonPanel architecturePanel = application.CreateRibbonPanel("BrateRix", "Architecture Tools");
            AddButton(architecturePanel, assembly, "JointElements", "Auto Joint\nElements", typeof(JointElementsCmd),
                "Automatically join project structure and architecture elements using coordinated cutting rules.", "11_auto_joint_elements");
            AddButton(architecturePanel, assembly, "WallSupport", "Lintel / Jamb\nGenerator", typeof(ArchitecturalWallSupportCmd),
                "Select a wall, then create an automatic lintel or jamb supports.", "12_lintel_jamb_generator");

            // === 4. Rebar & Reinforcement Tools ===
            AddRebarTools(application.CreateRibbonPanel("BrateRix", "Rebar and Reinforcement Tools"), assembly);

            // === 5. MEP Works ===
            AddMepTools(application.CreateRibbonPanel("BrateRix", "MEP Works"), assembly);

            // === 6. Documentation ===
            RibbonPanel documentationPanel = application.CreateRibbonPanel("BrateRix", "Documentation");
            // No override is passed, so the icon comes from the "DrawingSetup" entry in
            // ConfigureButton's map.
            AddButton(documentationPanel, assembly, "DrawingSetup", "Structural Drawing\nSetup", typeof(StructuralDrawingSetup),
                "Create structural plans, an overall section, sheets and optional tags.");
            // Reuses the same icon as DrawingSetup through an override, because
            // "StructuralCalculation" has no entry in the map.
            AddButton(documentationPanel, assembly, "StructuralCalculation", "Structural\nCalculation", typeof(StructuralCalculationReport),
                "Create a structural calculation report from model members and review preliminary sizing suggestions.", "17_structural_drawing_setup");

            // === 7. BOQ Tools ===
            AddBoqTools(application.CreateRibbonPanel("BrateRix", "BOQ Tools"), assembly);

            // Reached only if nothing below the license check threw. An exception from
            // EmbeddedImage, for example, is not caught here and ends startup.
            return Result.Succeeded;
        }

        /// <summary>
        /// Adds one full-size push button. The PushButtonData is built first, and the tooltip and
        /// icon can only be set on the PushButton returned by AddItem.
        /// </summary>
        private static void AddButton(RibbonPanel panel, string assembly, string id, string text,
            Type command, string tooltip, string? imageOverride = null)
        {
            PushButton button = (PushButton)panel.AddItem(ButtonData(assembly, id, text, command));
            ConfigureButton(button, id, tooltip, imageOverride);
        }

        private static void AddGeneralTools(RibbonPanel panel, string assembly)
        {
            AddButton(panel, assembly, "AutoGrid", "GRID\nGENERATOR", typeof(CreateGrids),
                "Create two orthogonal grid directions with configurable spacing, labels, origin, and rotation.");
            // AddStackedItems returns the created items in the order the data was passed, so each
            // index below must follow the argument order. Reordering the arguments without
            // reordering the indices gives buttons the wrong tooltip and icon.
            IList<RibbonItem> buildingTools = panel.AddStackedItems(
                ButtonData(assembly, "AutoLevel", "Level\nGenerator", typeof(CreateLevels)),
                ButtonData(assembly, "StructuralFrame", "Auto Frame\nGenerator", typeof(CreateStructuralFrame)),
                ButtonData(assembly, "RcFloor", "RC Floor\nGenerator", typeof(CreateRcFloors)));
            ConfigureButton((PushButton)buildingTools[0], "AutoLevel",
                "Create building levels with configurable names and elevations using the current Project Units.");
            ConfigureButton((PushButton)buildingTools[1], "StructuralFrame",
                "Create grids, levels, structural columns, and beams in one coordinated operation.");
            ConfigureButton((PushButton)buildingTools[2], "RcFloor",
                "Create and synchronize one structural concrete floor per Grid bay.");

            IList<RibbonItem> generalTools = panel.AddStackedItems(
                ButtonData(assembly, "GroundBeams", "Ground Beam\nGenerator", typeof(GroundBeamGenerator)),
                ButtonData(assembly, "AutoRoof", "Structure\nRoof", typeof(AutoStructureRoof)),
                ButtonData(assembly, "ProjectLocation", "Project Base /\nSurvey Point", typeof(ProjectLocationManager)));
            ConfigureButton((PushButton)generalTools[0], "GroundBeams",
                "Create and synchronize ground beams on Project Levels.");
            ConfigureButton((PushButton)generalTools[1], "AutoRoof",
                "Choose Rafter and Purlin steel sizes, then select a gable roof.");
            // "ProjectLocation" has no map entry, so without this override the button would have
            // no icon. It borrows the level generator image.
            ConfigureButton((PushButton)generalTools[2], "ProjectLocation",
                "Read Project Base Point and Survey Point, then update shared survey coordinates without moving model geometry.",
                "03_level_generator");
        }

        private static void AddRebarTools(RibbonPanel panel, string assembly)
        {
            // Binds a command from another namespace. ButtonData stores its FullName, so the type
            // must be public and live in this assembly.
            AddButton(panel, assembly, "ColumnRebar", "Column Rebar\nGenerator", typeof(BrateRix.RebarStudio.UI.ColumnRebar.ShowColumnRebarCommand),
                "Synchronize vertical bars and optional ties in managed columns.");
            IList<RibbonItem> memberRebarTools = panel.AddStackedItems(
                ButtonData(assembly, "BeamColumnRebar", "Beam Rebar\nGenerator", typeof(BeamColumnRebarGenerator)),
                ButtonData(assembly, "FoundationRebar", "Foundation\nGenerator", typeof(FoundationRebarGenerator)),
                ButtonData(assembly, "SlabRebar", "Area Slab Reinforcement\nGenerator", typeof(AreaSlabReinforcementGenerator)));
            ConfigureButton((PushButton)memberRebarTools[0], "BeamColumnRebar",
                "Configure main bars, hooks and stirrup zones for selected structural beams.");
            ConfigureButton((PushButton)memberRebarTools[1], "FoundationRebar",
                "Synchronize bottom reinforcement in managed isolated foundations.");
            ConfigureButton((PushButton)memberRebarTools[2], "SlabRebar",
                "Create Area Reinforcement in selected structural floors and classify one-way/two-way slabs by span ratio.");

            IList<RibbonItem> quantityTools = panel.AddStackedItems(
                ButtonData(assembly, "RebarQuantity", "Rebar Quantity Report", typeof(RebarQuantityReport)),
                ButtonData(assembly, "BarBendingSchedule", "Bar Bending Schedule", typeof(BarBendingSchedule)));
            // Both report buttons use explicit icons, because "RebarQuantity" and
            // "BarBendingSchedule" are not keys in the map.
            ConfigureButton((PushButton)quantityTools[0], "RebarQuantity",
                "Total rebar length and weight per diameter, plus the 10 m / 12 m stock-bar order with laps. Export to CSV (Excel).", "QuantityDashboard");
            ConfigureButton((PushButton)quantityTools[1], "BarBendingSchedule",
                "Bar marks per member, diameter, shape and cut length; writes Schedule Mark and exports the BBS to CSV (Excel).", "ReportPor4");
        }

        private static void AddStructureTools(RibbonPanel panel, string assembly)
        {
            AddButton(panel, assembly, "StructuralCheck", "Structural Model\nCheck", typeof(CheckStructuralModel),
                "Check the structural model for common coordination issues.", "08_structural_model_check");

            IList<RibbonItem> quantityTools = panel.AddStackedItems(
                ButtonData(assembly, "ConcreteFormwork", "Concrete & Formwork", typeof(ConcreteFormworkReport)),
                ButtonData(assembly, "CostEstimate", "Cost Estimate", typeof(CostEstimate)));
            ConfigureButton((PushButton)quantityTools[0], "ConcreteFormwork",
                "Concrete volume and formwork area per level and member type from the model geometry. Export to CSV (Excel).", "StructuralFrame");
            // The tooltip text names unit-rates.csv. This method only places the button; reading
            // the file is left to the command.
            ConfigureButton((PushButton)quantityTools[1], "CostEstimate",
                "Concrete, formwork and rebar quantities × your unit rates (unit-rates.csv). Export to CSV (Excel).", "ExportExcel");

            IList<RibbonItem> structureTools = panel.AddStackedItems(
                ButtonData(assembly, "AutoDropPanel", "Auto Drop\nPanel", typeof(AutoDropPanelCmd)),
                ButtonData(assembly, "OpeningManager", "Opening & Shaft\nManager", typeof(OpeningManager)),
                ButtonData(assembly, "PrecastLayout", "PC / Hollow Core\nLayout", typeof(PrecastLayout)));
            // Reuses the RC floor icon for this button, which has no entry of its own in the map.
            ConfigureButton((PushButton)structureTools[0], "AutoDropPanel",
                "Create drop panels below flat slabs at the heads of selected structural columns.", "05_rc_floor_generator");
            ConfigureButton((PushButton)structureTools[1], "OpeningManager",
                "Create floor openings and vertical shafts within Grid bays.");
            ConfigureButton((PushButton)structureTools[2], "PrecastLayout",
                "Set structural slab span direction and prepare bay slabs for Autodesk Precast Split.");
        }

        private static void AddMepTools(RibbonPanel panel, string assembly)
        {
            AddButton(panel, assembly, "MepClashCheck", "MEP Clash\nCheck", typeof(MepClashCheckCmd),
                "Find Pipe, Duct, Conduit and Cable Tray clashes with structural columns, framing and floors.",
                "18_mep_clash_check");
            // "MepOpeningManager" runs the same OpeningManager command as the Structure panel
            // button. The different id gives it its own tooltip and icon.
            IList<RibbonItem> mepTools = panel.AddStackedItems(
                ButtonData(assembly, "MepEndpointCheck", "MEP Endpoint\nCheck", typeof(MepEndpointCheckCmd)),
                ButtonData(assembly, "MepOpeningManager", "MEP Opening\nManager", typeof(OpeningManager)));
            ConfigureButton((PushButton)mepTools[0], "MepEndpointCheck",
                "Find open endpoints in Pipe, Duct, Conduit and Cable Tray runs.",
                "19_mep_endpoint_check");
            ConfigureButton((PushButton)mepTools[1], "MepOpeningManager",
                "Create coordinated floor openings, vertical shafts and beam sleeves for MEP routes.",
                "20_mep_opening_manager");
        }

        private static void AddBoqTools(RibbonPanel panel, string assembly)
        {
            // "ApplyBoqCode" is in the map, so this button gets the "ApplyBOQCode" icon with no
            // override.
            AddButton(panel, assembly, "ApplyBoqCode", "Apply BOQ\nCode", typeof(ApplyBoqCodeProxy),
                "Apply BOQ codes to supported model elements.");
            IList<RibbonItem> boqTools = panel.AddStackedItems(
                ButtonData(assembly, "CheckBoqApi", "Check BOQ API", typeof(CheckBoqApiProxy)),
                ButtonData(assembly, "ClearBoqCodes", "Clear BOQ Codes", typeof(ClearBoqCodesProxy)),
                ButtonData(assembly, "SetWorkMode", "Set Work Mode", typeof(SetWorkModeProxy)));
            ConfigureButton((PushButton)boqTools[0], "CheckBoqApi", "Check the BOQ API connection and settings.");
            ConfigureButton((PushButton)boqTools[1], "ClearBoqCodes", "Clear BOQ codes from supported model elements.");
            ConfigureButton((PushButton)boqTools[2], "SetWorkMode", "Choose the BOQ working mode.");

            IList<RibbonItem> exportTools = panel.AddStackedItems(
                ButtonData(assembly, "ReportBoq", "Report BOQ", typeof(ReportBoqProxy)),
                ButtonData(assembly, "ExportExcel", "Export Excel", typeof(ExportExcelProxy)));
            ConfigureButton((PushButton)exportTools[0], "ReportBoq", "Create the BOQ report.");
            ConfigureButton((PushButton)exportTools[1], "ExportExcel", "Export BOQ data to Excel.");
        }

        /// <summary>
        /// Builds button data whose id is the internal button name and also the key used for
        /// availability and icon lookup. The host requires ids to be unique, and each id here is
        /// used once.
        /// </summary>
        private static PushButtonData ButtonData(string assembly, string id, string text, Type command)
        {
            // The host instantiates the command from this assembly path and full class name when
            // the button is clicked.
            PushButtonData data = new PushButtonData(id, text, assembly, command.FullName!);

            // Only the login/account commands stay reachable while signed out or invalid.
            data.AvailabilityClassName = id == "LicenseLogin" || id == "ManageLicense"
                ? typeof(AlwaysAvailable).FullName
                : typeof(LicenseAvailability).FullName;

            return data;
        }

        /// <summary>
        /// Sets the tooltip and, when an image name can be found, both icon sizes. Buttons with no
        /// override and no map entry keep no image.
        /// </summary>
        private static void ConfigureButton(PushButton button, string id, string tooltip, string? imageOverride = null)
        {
            button.ToolTip = tooltip;

            // The map is rebuilt on every call. Keys are compared ordinally, so an id must match
            // in case to find its image.
            Dictionary<string, string> imageByCommand = new(StringComparer.Ordinal)
            {
                ["AutoGrid"] = "02_grid_generator",
                ["AutoLevel"] = "03_level_generator",
                ["StructuralFrame"] = "04_auto_frame_generator",
                ["RcFloor"] = "05_rc_floor_generator",
                ["GroundBeams"] = "06_ground_beam_generator",
                ["AutoRoof"] = "07_structure_roof",
                ["StructuralCheck"] = "08_structural_model_check",
                ["OpeningManager"] = "09_opening_shaft_manager",
                ["PrecastLayout"] = "10_pc_hollow_core_layout",
                ["JointElements"] = "11_auto_joint_elements",
                ["WallSupport"] = "12_lintel_jamb_generator",
                ["ColumnRebar"] = "13_column_rebar_generator",
                ["BeamColumnRebar"] = "14_beam_rebar_generator",
                ["FoundationRebar"] = "15_foundation_generator",
                ["SlabRebar"] = "16_area_slab_reinforcement_generator",
                ["DrawingSetup"] = "17_structural_drawing_setup",
                ["MepClashCheck"] = "18_mep_clash_check",
                ["MepEndpointCheck"] = "19_mep_endpoint_check",
                ["MepOpeningManager"] = "20_mep_opening_manager",
                ["ApplyBoqCode"] = "ApplyBOQCode",
                ["CheckBoqApi"] = "CheckBOQAPI",
                ["ClearBoqCodes"] = "ClearBOQCodes",
                ["SetWorkMode"] = "SetWorkMode",
                ["ReportBoq"] = "ReportPor4",
                ["ExportExcel"] = "ExportExcel"
            };

            // An override always wins over the map. For example, "AutoGrid" with no override
            // resolves to "02_grid_generator", and "AutoLevel" with an override uses the override
            // instead.
            string? name = imageOverride ?? (imageByCommand.TryGetValue(id, out string? mapped) ? mapped : null);
            if (name is not null)
            {
                // Resource name format is the root namespace, then "Images", then the name, then
                // ".png". A name with no matching embedded resource makes EmbeddedImage throw.
                string resource = $"TalvoLix.Images.{name}.png";
                button.LargeImage = EmbeddedImage(resource, 32);
                button.Image = EmbeddedImage(resource, 16);
            }
        }

        /// <summary>
        /// Loads an embedded PNG and scales it to fit inside a pixels by pixels square while
        /// keeping its aspect ratio.
        /// </summary>
        private static BitmapSource EmbeddedImage(string resourceName, int pixels)
        {
            using Stream stream = typeof(App).Assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Missing embedded image: {resourceName}");
            // OnLoad reads the whole image into memory at creation, so the using can close the
            // stream without breaking the bitmap. Only the first frame is used.
            BitmapFrame source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];

            // The smaller ratio keeps the result inside the square. For a 64 by 48 source at 32
            // pixels, the ratios are 0.5 and about 0.667, so the scale is 0.5 and the result is 32
            // by 24.
            double scale = Math.Min(pixels / (double)source.PixelWidth, pixels / (double)source.PixelHeight);
            TransformedBitmap resized = new(source, new ScaleTransform(scale, scale));
            // Freezing makes the bitmap immutable, which lets the ribbon hold it without tracking
            // changes.
            resized.Freeze();
            return resized;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

    }


    /// <summary>
    /// Manual mode means the host opens no transaction for this command, so Execute starts and
    /// commits its own.
    /// </summary>
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public sealed class ArchitecturalWallSupportCmd : IExternalCommand
    {
        /// <summary>
        /// Limits picking to Wall elements. References are always refused, which works because
        /// PickObject picks whole elements.
        /// </summary>
        private sealed class WallFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Wall;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// Steps run in a fixed order: pick a wall, ask lintel or jamb, validate the wall, derive
        /// sizes, then create geometry. Every exit before the transaction starts leaves the model
        /// unchanged.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            // A null document ends the command as cancelled, before any prompt appears.
            Document? doc = Creation.Project(data);
            if (doc is null)
                return Result.Cancelled;

            Reference selectedWallReference;
            try
            {
                // The Thai prompt asks the user to pick a wall for a lintel or jamb. Pressing Esc
                // raises OperationCanceledException, which is mapped to Cancelled.
                selectedWallReference = uidoc.Selection.PickObject(ObjectType.Element, new WallFilter(),
                    "เลือกผนังเพื่อสร้างเอ็นทับหลังหรือเสาทับหลัง");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            // The Thai text says Yes creates a lintel and No creates a jamb. Only Cancel is
            // checked explicitly, and every result other than Yes takes the jamb branch.
            TaskDialogResult reinforcementType = TaskDialog.Show(
                "BrateRix - งานสถาปัตย์",
                "กด Yes เพื่อสร้างเอ็นทับหลัง หรือ No เพื่อสร้างเสาทับหลัง",
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel);
            if (reinforcementType == TaskDialogResult.Cancel)
                return Result.Cancelled;

            // A picked reference that does not resolve to a Wall fails without setting a message.
            if (uidoc.Document.GetElement(selectedWallReference) is not Wall selectedWall)
                return Result.Failed;
            Curve? wallCurve = (selectedWall.Location as LocationCurve)?.Curve;
            // Rejects curved walls, with the message saying only straight walls are supported. A
            // null curve passes this check and is caught by the next one.
            if (wallCurve is not null && wallCurve is not Line)
            {
                message = "รองรับเฉพาะผนังแนวตรง (ผนังโค้งยังไม่รองรับ)";
                return Result.Failed;
            }
            // Passing null asks for the model bounding box rather than one for a view. Its Min and
            // Max Z give the bottom and top used below.
            BoundingBoxXYZ? wallBoundingBox = selectedWall.get_BoundingBox(null);
            if (wallCurve is null || wallBoundingBox is null)
            {
                message = "ผนังไม่มีแนวอ้างอิงหรือขอบเขตที่ใช้สร้างชิ้นส่วนได้";
                return Result.Failed;
            }

            // Internal units are feet. A wall reporting zero or negative width falls back to 150
            // mm, about 0.492 ft.
            double wallWidth = selectedWall.Width > 0 ? selectedWall.Width : UnitUtils.ConvertToInternalUnits(150.0, UnitTypeId.Millimeters);
            double reinforcementDepth = UnitUtils.ConvertToInternalUnits(200.0, UnitTypeId.Millimeters);
            // Wall top comes from the bounding box, not from any top-constraint parameter, so
            // anything extending the box also raises the boxes.
            double wallTop = wallBoundingBox.Max.Z;
            XYZ endPoint1 = wallCurve.GetEndPoint(0);
            XYZ endPoint2 = wallCurve.GetEndPoint(1);
            XYZ wallAxis = (endPoint2 - endPoint1).Normalize();
            // Z crossed with the wall direction gives a horizontal unit vector perpendicular to
            // the wall. For a wall along +X, this is +Y.
            XYZ wallSide = XYZ.BasisZ.CrossProduct(wallAxis).Normalize();

            using Transaction transaction = new(uidoc.Document, "สร้างเอ็น/เสาทับหลัง");
            // Boxes are only created inside this transaction. An exception before Commit leaves it
            // uncommitted, and the using then disposes it, rolling the changes back.
            transaction.Start();

            if (reinforcementType == TaskDialogResult.Yes)
            {
                // Lintel: one box along the full wall length at the top of the wall,
                // as wide as the wall and reinforcementDepth high.
                XYZ lintelCenter = new XYZ((endPoint1.X + endPoint2.X) / 2,
                    (endPoint1.Y + endPoint2.Y) / 2, wallTop - reinforcementDepth / 2);
                // The lintel spans from wallTop minus reinforcementDepth up to wallTop. For a 10
                // ft wall, it is 10 ft long, one wall width wide and 200 mm (about 0.656 ft) high.
                CreateBox(uidoc.Document, lintelCenter, wallAxis, wallSide,
                    wallCurve.Length, wallWidth, reinforcementDepth, "BrateRix - Lintel");
            }
            else
            {
                // Jambs: one full-height square post at each end of the wall,
                // inset by half the wall width.
                double jambBottom = wallBoundingBox.Min.Z;
                // Jamb height is the full height of the bounding box.
                double height = wallTop - jambBottom;
                double jambDepth = wallWidth;
                double inset = wallWidth / 2;
                // For a wall from (0,0) to (10,0) with width 0.5 ft, the jamb centers sit at x =
                // 0.25 and x = 9.75, so each post covers the first or last 0.5 ft of the wall.
                XYZ jamb1 = endPoint1 + wallAxis * inset;
                XYZ jamb2 = endPoint2 - wallAxis * inset;
                XYZ jamb1Center = new XYZ(jamb1.X, jamb1.Y, jambBottom + height / 2);
                XYZ jamb2Center = new XYZ(jamb2.X, jamb2.Y, jambBottom + height / 2);
                // With Z as the axis, CreateBox extrudes along Z crossed with wallSide, which is
                // the reverse of the wall direction. Each post is therefore wallWidth square in
                // plan and full height along Z.
                CreateBox(uidoc.Document, jamb1Center, XYZ.BasisZ, wallSide,
                    height, jambDepth, wallWidth, "BrateRix - Jamb");
                CreateBox(uidoc.Document, jamb2Center, XYZ.BasisZ, wallSide,
                    height, jambDepth, wallWidth, "BrateRix - Jamb");
            }

            transaction.Commit();
            return Result.Succeeded;
        }

        // DirectShape box centered on a given XYZ: axisLength along axis,
        // sideWidth along side, extruded by depth along their cross product.
        private static void CreateBox(Document doc, XYZ center, XYZ axis, XYZ side,
            double axisLength, double sideWidth, double depth, string name)
        {
            // Normalizing makes the length arguments world distances even if a caller passes a
            // vector that is not unit length.
            XYZ a = axis.Normalize();
            XYZ s = side.Normalize();
            XYZ extrusionDir = a.CrossProduct(s).Normalize();

            // Moving back half of each dimension from the center gives one corner of the box, so
            // the finished solid is centered on center.
            XYZ origin = center - a * (axisLength / 2) - s * (sideWidth / 2) - extrusionDir * (depth / 2);

            // The rectangle runs along a and then along s and closes back at origin. All four
            // lines lie in the plane through origin spanned by a and s.
            CurveLoop profile = new CurveLoop();
            profile.Append(Line.CreateBound(origin, origin + a * axisLength));
            profile.Append(Line.CreateBound(origin + a * axisLength, origin + a * axisLength + s * sideWidth));
            profile.Append(Line.CreateBound(origin + a * axisLength + s * sideWidth, origin + s * sideWidth));
            profile.Append(Line.CreateBound(origin + s * sideWidth, origin));

            // Extruding the rectangle by depth along a crossed with s gives the solid box.
            Solid box = GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { profile }, extrusionDir, depth);

            // Boxes are created as Generic Model DirectShapes, not as structural or wall family
            // instances.
            DirectShape ds = DirectShape.CreateElement(doc,
                new ElementId(BuiltInCategory.OST_GenericModel));
            // Each box is tagged with this assembly's name and the lintel or jamb label, which
            // lets other code tell these shapes apart.
            ds.ApplicationId = typeof(App).Assembly.GetName().Name!;
            ds.ApplicationDataId = name;
            ds.SetShape(new[] { box });
        }
    }

}
