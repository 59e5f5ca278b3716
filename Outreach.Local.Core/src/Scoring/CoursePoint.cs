namespace Outreach.Local.Core.Scoring;

/// <summary>One antenna within a course point. Checkpoints arrive on a box's front
/// antenna and its back one later, so a point lists both and the time between them
/// is how long the crew spent at the checkpoint.</summary>
/// <param name="Role">F for front, B for back, or Any to accept either.</param>
public sealed record CourseBox(string DeviceMac, int? ReaderNo, int? AntennaNo, string Role);

/// <summary>A numbered place on the course: a checkpoint, Mug Up, or the Finish
/// Line. Works in one with more than one chip on it by listing more than one box;
/// any of them counts, which is the point, the reader nearest along the course is
/// the one that reads.</summary>
/// <param name="MinGapSeconds">Two reads of the same point this close together are
/// one pass and the later ignored. Mug Up is 3 to 4 minutes here, but on a
/// tighter course it should be shorter than the time between two crews arriving
/// together, or the second crew's read falls inside it and is dropped.</param>
/// <param name="VisitNo">On a Mug Up point, which time round the course this is, so
/// the first and second visits score separately when the points are added up.
/// Null on every other point, which is sorted by <see cref="SortOrder"/>.</param>
public sealed record CoursePoint(
    long PointId,
    string Name,
    string Kind,
    IReadOnlyList<CourseBox> Boxes,
    int MinGapSeconds,
    int SortOrder,
    int? VisitNo = null);
