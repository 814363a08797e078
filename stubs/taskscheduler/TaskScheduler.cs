// Stand-in for the Task Scheduler 1.0 wrapper library (namespace TaskScheduler) that the code was
// written against: only the members it calls. A task is kept as a text file <name>.job in the folder
// $FK_TASKS_DIR (the system temp folder when unset), one "key=value" a line, each trigger a line
// "Trigger=Weekly|Daily ...". Nothing runs the tasks here.
using System;
using System.Collections.Generic;
using System.IO;

namespace TaskScheduler
{
  [Flags]
  public enum DaysOfTheWeek : short
  {
    Sunday = 0x1, Monday = 0x2, Tuesday = 0x4, Wednesday = 0x8, Thursday = 0x10, Friday = 0x20, Saturday = 0x40
  }

  [Flags]
  public enum TaskFlags
  {
    DontStartIfOnBatteries = 0x40
  }

  public abstract class Trigger
  {
    public short StartHour;
    public short StartMinute;
  }

  public class WeeklyTrigger : Trigger
  {
    public DaysOfTheWeek WeekDays;
    public short WeeksInterval;

    public WeeklyTrigger(short iHour, short iMinute, DaysOfTheWeek eDays, short iWeeks)
    {
      StartHour = iHour; StartMinute = iMinute; WeekDays = eDays; WeeksInterval = iWeeks;
    }
  }

  public class DailyTrigger : Trigger
  {
    public short DaysInterval;
    public int DurationMinutes;
    public int IntervalMinutes;

    public DailyTrigger(short iHour, short iMinute, short iDays)
    {
      StartHour = iHour; StartMinute = iMinute; DaysInterval = iDays;
    }
  }

  public class TriggerList : List<Trigger>
  {
  }

  public class Task
  {
    private readonly string m_sFile;
    public string Comment = "";
    public string ApplicationName = "";
    public string Parameters = "";
    public TaskFlags Flags;
    public TriggerList Triggers = new TriggerList();

    internal Task(string sFile)
    {
      m_sFile = sFile;
    }

    /// <summary>Runs under the default account; nothing is kept.</summary>
    public void SetAccountInformation(string sAccount, string sPassword)
    {
    }

    public void Save()
    {
      List<string> asLines = new List<string> { "Comment=" + Comment, "ApplicationName=" + ApplicationName,
        "Parameters=" + Parameters, "Flags=" + (int)Flags };
      foreach (Trigger xTrigger in Triggers)
      {
        WeeklyTrigger xWeekly = xTrigger as WeeklyTrigger;
        DailyTrigger xDaily = xTrigger as DailyTrigger;
        asLines.Add(xWeekly != null
          ? "Trigger=Weekly " + xWeekly.StartHour + " " + xWeekly.StartMinute + " " + (short)xWeekly.WeekDays + " " + xWeekly.WeeksInterval
          : "Trigger=Daily " + xDaily.StartHour + " " + xDaily.StartMinute + " " + xDaily.DaysInterval + " " + xDaily.DurationMinutes + " " + xDaily.IntervalMinutes);
      }
      File.WriteAllLines(m_sFile, asLines.ToArray());
    }

    internal void Load()
    {
      foreach (string sLine in File.ReadAllLines(m_sFile))
      {
        string[] asPair = sLine.Split(new char[] { '=' }, 2);
        switch (asPair[0])
        {
          case "Comment": Comment = asPair[1]; break;
          case "ApplicationName": ApplicationName = asPair[1]; break;
          case "Parameters": Parameters = asPair[1]; break;
          case "Flags": Flags = (TaskFlags)int.Parse(asPair[1]); break;
          case "Trigger":
            short[] ai = Array.ConvertAll(asPair[1].Substring(6).Split(' '), short.Parse);
            if (asPair[1].StartsWith("Weekly"))
              Triggers.Add(new WeeklyTrigger(ai[0], ai[1], (DaysOfTheWeek)ai[2], ai[3]));
            else
              Triggers.Add(new DailyTrigger(ai[0], ai[1], ai[2]) { DurationMinutes = ai[3], IntervalMinutes = ai[4] });
            break;
        }
      }
    }

    /// <summary>
    /// The body is empty in this stub. The library's Close releases the COM task object, and there
    /// is none here.
    /// </summary>
    public void Close()
    {
    }
  }

  public class ScheduledTasks
  {
    private static string TaskFile(string sName)
    {
      string sDir = Environment.GetEnvironmentVariable("FK_TASKS_DIR") ?? Path.GetTempPath();
      Directory.CreateDirectory(sDir);
      return Path.Combine(sDir, sName + ".job");
    }

    /// <summary>The saved task, or null when there is none.</summary>
    public Task OpenTask(string sName)
    {
      if (!File.Exists(TaskFile(sName)))
        return null;
      Task xTask = new Task(TaskFile(sName));
      xTask.Load();
      return xTask;
    }

    /// <summary>A new task, kept when it is saved.</summary>
    public Task CreateTask(string sName)
    {
      return new Task(TaskFile(sName));
    }

    public bool DeleteTask(string sName)
    {
      if (!File.Exists(TaskFile(sName)))
        return false;
      File.Delete(TaskFile(sName));
      return true;
    }
  }
}
