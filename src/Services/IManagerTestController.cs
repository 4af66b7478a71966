namespace RenveTec.Manager.Services;

/// <summary>
/// Prepares the isolated test workspace for each test scenario. Every Prepare starts from Reset.
/// </summary>
public interface IManagerTestController
{
	string WorkspacePath { get; }
	void Reset();
	void PrepareCleanInstall();
	void PrepareUpdateWithSameEula();
	void PrepareUpdateWithChangedEula();
	void PrepareInvalidEulaHash();
}
