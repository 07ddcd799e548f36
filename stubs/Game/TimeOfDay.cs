// Stand-in for the game's TimeOfDay (Assembly-CSharp): the day clock of the current moon.
using Unity.Netcode;
using UnityEngine;

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public SelectableLevel currentLevel;
    public bool currentDayTimeStarted;
    public float currentDayTime;
    public float globalTime;
    public float totalTime = 1000f;
    public float lengthOfHours = 100f;
    public int numberOfHours = 18;
    public float normalizedTimeOfDay;
    public int hour;
    public float globalTimeSpeedMultiplier = 1f;

    private void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
    }

    private void Update()
    {
        if (!currentDayTimeStarted)
        {
            return;
        }
        globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
        currentDayTime = Mathf.Clamp(currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier, 0f, totalTime);
        normalizedTimeOfDay = totalTime > 0f ? currentDayTime / totalTime : 0f;
        hour = (int)(currentDayTime / lengthOfHours);
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }
}
