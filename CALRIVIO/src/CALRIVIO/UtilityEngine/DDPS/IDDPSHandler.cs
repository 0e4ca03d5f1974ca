/*
 * Handler contract with greeting, task retrieval, string task data and task-end callbacks.
 */
namespace CALRIVIO.UtilityEngine.DDPS;

public interface IDDPSHandler
{
	void Greeting();
	string GetTask();
	void TaskData(string task, string str);
	void TaskEnd();
}
