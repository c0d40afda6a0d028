namespace IntelliTools.Contracts.Rpc.QuickerRpc;

/// <summary>
/// These types have no members, so replies are checked only for null or count.
/// </summary>
public class BrowserTabInfoDto
{
}

public class QuickerActionMetadataDto
{
}

public class QuickerActionSearchResultDto
{
}

public class QuickerActionStepsSummaryDto
{
}

public class QuickerActionStepsPresentationDto
{
}
