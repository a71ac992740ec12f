// Stand-in for DevExpress Blazor's enumerations: only the types and values this project names.
namespace DevExpress.Blazor;

public enum ScrollBarMode { Auto, Visible, Hidden }
public enum PagerNavigationMode { Auto, InputBox, NumericButtons }
public enum DataGridSelectionMode { None, SingleSelectedDataRow, MultipleSelectedDataRows, OptimizedMultipleSelection }
public enum DataGridColumnResizeMode { Disabled, NextColumn, Component }
public enum DataGridColumnSortOrder { None, Ascending, Descending }
public enum DataGridTextAlign { Left, Center, Right }
public enum DataGridFilteringMode { None, StartsWith, Contains }
public enum GridSelectionMode { Single, Multiple }
public enum GridColumnResizeMode { Disabled, NextColumn, ColumnsContainer }
public enum GridColumnSortOrder { None, Ascending, Descending }
public enum DataEditorClearButtonDisplayMode { Never, Auto, Always }
public enum CaptionPosition { Horizontal, Vertical }
public enum UploadMode { Instant, OnButtonClick }
