// Stand-in for Revit's API (Autodesk.Revit.DB enumerations): the members the project names, with
// Revit's numeric values for BuiltInCategory and BuiltInParameter (the code casts them to long).
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only the categories listed here are named, a small part of Revit's BuiltInCategory, so any
    /// other category number read into this type stays an unnamed value.
    /// </summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Lines = -2000051,
        OST_Furniture = -2000080,
        OST_Ramps = -2000100,
        OST_StairsRailing = -2000126,
        OST_GenericAnnotation = -2000150,
        OST_GenericModel = -2000151,
        OST_Rooms = -2000160,
        OST_Roads = -2000180,
        OST_Levels = -2000240,
        OST_Dimensions = -2000260,
        OST_Views = -2000279,
        OST_TitleBlocks = -2000280,
        OST_TextNotes = -2000300,
        OST_SectionBox = -2000301,
        OST_Viewports = -2000510,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060,
        OST_FurnitureSystems = -2001100,
        OST_LightingFixtures = -2001120,
        OST_MechanicalEquipment = -2001140,
        OST_PlumbingFixtures = -2001160,
        OST_Site = -2001260,
        OST_Topography = -2001340,
        OST_Toposolid = -2001352,
        OST_DetailComponents = -2002000,
        OST_Sheets = -2003100,
        OST_ProjectInformation = -2003101,
        OST_MEPSpaces = -2003600,
        OST_ElectricalCircuit = -2008037,
        OST_PipingSystem = -2008043,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_FlexPipeCurves = -2008050,
        OST_PipeAccessory = -2008055,
        OST_TelephoneDevices = -2008075,
        OST_NurseCallDevices = -2008077,
        OST_CommunicationDevices = -2008081,
        OST_DataDevices = -2008083,
        OST_LightingDevices = -2008087,
        OST_Sprinklers = -2008099,
        OST_ConduitFitting = -2008128,
        OST_ConduitTags = -2008131,
        OST_Conduit = -2008132,
        OST_PipeInsulations = -2008122,
        OST_PlaceHolderPipes = -2008161,
        OST_Hanger = -2008180,
        OST_FabricationHangers = -2008193,
        OST_RoomTags = -2000480,
        OST_PlumbingFixtureTags = -2005010,
        OST_PipeTags = -2008046,
        OST_PipeAccessoryTags = -2008057,
        OST_PipeFittingTags = -2008061,
    }

    /// <summary>
    /// As with categories, only a small part of Revit's BuiltInParameter members is defined here.
    /// </summary>
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_DESCRIPTION = -1010103,
        ALL_MODEL_MANUFACTURER = -1010102,
        ALL_MODEL_TYPE_MARK = -1010104,
        SYMBOL_NAME_PARAM = -1002002,
        ELEM_TYPE_PARAM = -1002052,
        ELEM_FAMILY_PARAM = -1002051,
        EDITED_BY = -1002067,
        CURVE_ELEM_LENGTH = -1004005,
        TEXT_SIZE = -1006806,
        TEXT_WIDTH_SCALE = -1006804,
        FAMILY_LEVEL_PARAM = -1001352,
        FAMILY_WIDTH_PARAM = -1001301,
        DOOR_WIDTH = -1001305,
        WINDOW_WIDTH = -1001303,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001360,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1001364,
        FAMILY_ELEM_SUBCATEGORY = -1012033,
        IS_VISIBLE_PARAM = -1012101,
        EXTRUSION_START_PARAM = -1003001,
        EXTRUSION_END_PARAM = -1003002,
        MATERIAL_ID_PARAM = -1001257,
        UNIFORMAT_DESCRIPTION = -1002501,
        ROOM_NAME = -1006901,
        ROOM_NUMBER = -1006902,
        RBS_CALCULATED_SIZE = -1140100,
        RBS_CONDUIT_DIAMETER_PARAM = -1140251,
        RBS_CONDUIT_OUTER_DIAM_PARAM = -1140252,
        RBS_ELEC_CIRCUIT_RATING_PARAM = -1140152,
        RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM = -1140154,
        RBS_ELEC_SWITCH_ID_PARAM = -1140500,
        RBS_PIPE_DIAMETER_PARAM = -1140221,
        RBS_PIPE_MATERIAL_PARAM = -1140229,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -1140317,
        RBS_REFERENCE_SUBCATEGORY = -1140400,
        RBS_START_LEVEL_PARAM = -1140362,
        RBS_SYSTEM_CLASSIFICATION_PARAM = -1140327,
        RBS_SYSTEM_NAME_PARAM = -1140325,
        RBS_SYSTEM_TYPE_PARAM = -1140326,
        RBS_SYSTEM_ABBREVIATION_PARAM = -1140338,
        SHEET_CURRENT_REVISION = -1011103,
        SHEET_HEIGHT = -1007305,
        SHEET_WIDTH = -1007304,
        SHEET_NUMBER = -1007401,
        SHEET_NAME = -1007400,
        VIEWPORT_SHEET_NUMBER = -1005402,
        VIEW_DEPENDENCY = -1005106,
        VIEW_DESCRIPTION = -1005102,
        VIEW_NAME = -1005100,
        VIEW_PHASE_FILTER = -1012103,
        VIS_GRAPHICS_FILTERS = -1006981,
    }

    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, Schedule = 5,
        DrawingSheet = 6, ProjectBrowser = 7, Report = 8, DraftingView = 10, Legend = 11,
        SystemBrowser = 12, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118,
        CostReport = 119, LoadsReport = 120, PresureLossReport = 121, ColumnSchedule = 122,
        PanelSchedule = 123, Walkthrough = 124, Rendering = 125, Internal = 214,
    }

    public enum ViewFamily
    {
        Invalid = 0, ThreeDimensional = 1, Walkthrough = 2, ImageView = 3, Schedule = 4, CostReport = 5,
        LoadsReport = 6, PressureLossReport = 7, PanelSchedule = 8, GraphicalColumnSchedule = 9,
        StructuralPlan = 10, Elevation = 11, Section = 12, Detail = 13, FloorPlan = 14, CeilingPlan = 15,
        AreaPlan = 16, Drafting = 17, Sheet = 18, Legend = 19, SystemsAnalysisReport = 20,
    }

    public enum ViewDuplicateOption { Duplicate = 0, AsDependent = 1, WithDetailing = 2 }

    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
}

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum DisplayStyle { Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }
}
