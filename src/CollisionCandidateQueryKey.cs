/// <summary>Grid-column range, line filter and row range of one cached candidate query.</summary>
public readonly record struct CollisionCandidateQueryKey(int MinColumn, int MaxColumn, int Line, int MinLine, int MaxLine);
