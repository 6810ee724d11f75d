/*
 * Lets an implementing type expose a settable EprdEditDBHandler instance.
 */
namespace EprdEditDBRepository.Shared
{
	public interface IDbHandler
	{
		EprdEditDBHandler DbHandler { get; set; }
	}
}
