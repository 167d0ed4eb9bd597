// Stand-in for the claims mod's API that the charge uses; none of its code.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace AegisClaims;

public interface IClaimBreakInteraction
{
    BlockPos GetBreakInteractionPosition(IWorldAccessor world, BlockPos pos);
}

public static class ClaimsExtensions
{
    // Here every block keeps its health in its own cell.
    public static BlockPos GetHealthPosition(this IWorldAccessor world, BlockPos pos) => pos;
}
