namespace Outreach.Local.Core.Field;

/// <summary>
/// 무선번호표 한 줄 — 주자의 번호표에 붙은 칩과 사람을 잇는다.
/// ValidFrom/ValidTo 는 칩을 그 사람에 묶은 시각 범위.
/// </summary>
/// <param name="EntrantId">칩을 가진 참가자.</param>
/// <param name="ChipCode">칩 코드.</param>
/// <param name="CodeKind">0 = NFC, 1 = UHF EPC.</param>
/// <param name="ValidFrom">이때부터 유효, UTC ISO-8601.</param>
/// <param name="ValidTo">이때부터 무효, UTC ISO-8601. NULL = 무한대.</param>
public sealed record FieldChip(
    long EntrantId,
    string ChipCode,
    int CodeKind,
    string ValidFrom,
    string? ValidTo);

/// <summary>
/// 대회에 참가한 사람 한 명 — 한 사람이 여러 종목에 나갈 수 있으므로 FieldEntry(출전)와 갈라져 있다.
/// </summary>
/// <param name="EntrantId">참가자 식별자.</param>
/// <param name="EventId">대회 식별자.</param>
/// <param name="RaceNumber">번호표 번호.</param>
/// <param name="GivenName">이름.</param>
/// <param name="FamilyName">성.</param>
/// <param name="Club">소속.</param>
/// <param name="Active">활성 여부.</param>
/// <param name="Gender">'M' 또는 'F'. 모르면 NULL.</param>
public sealed record FieldEntrant(
    long EntrantId,
    long EventId,
    int? RaceNumber,
    string? GivenName,
    string FamilyName,
    string? Club,
    bool Active,
    string? Gender = null);

/// <summary>
/// 누가 무슨 종목에 나가는지 — 행 하나가 출전 하나. 같은 사람(EntrantId)이
/// RaceId 만 다른 FieldEntry 여러 줄을 가질 수 있다. WaveId 는 출발 그룹.
/// </summary>
/// <param name="EntryId">출전 식별자.</param>
/// <param name="EntrantId">참가자 식별자.</param>
/// <param name="RaceId">종목 식별자.</param>
/// <param name="WaveId">출발 그룹, 없으면 NULL.</param>
/// <param name="Category">연령대 등 급수 — 없으면 NULL.</param>
public sealed record FieldEntry(
    long EntryId,
    long EntrantId,
    long RaceId,
    long? WaveId,
    string? Category);

/// <summary>종목이 밟는 경로 위 지점 하나.</summary>
/// <param name="PointId">지점 식별자.</param>
/// <param name="EventId">대회 식별자.</param>
/// <param name="Name">지점 이름.</param>
/// <param name="Kind">지점 종류.</param>
/// <param name="MinGapSeconds">최소 간격(초).</param>
/// <param name="SortOrder">정렬 순서.</param>
/// <param name="VisitNo">중복 방문 몇 번째 — 없으면 NULL.</param>
public sealed record FieldPoint(
    long PointId,
    long EventId,
    string Name,
    string Kind,
    int MinGapSeconds,
    int SortOrder,
    int? VisitNo);

/// <summary>지점 &lt;-&gt; 판독기 안테나(박스) 배관.</summary>
/// <param name="PointId">지점 식별자.</param>
/// <param name="DeviceMac">장치 MAC.</param>
/// <param name="ReaderNo">리더 번호.</param>
/// <param name="AntennaNo">리더 안테나 번호.</param>
/// <param name="Role">역할.</param>
public sealed record FieldPointBox(
    long PointId,
    string DeviceMac,
    int? ReaderNo,
    int? AntennaNo,
    string? Role);
