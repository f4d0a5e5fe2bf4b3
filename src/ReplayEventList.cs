using System.Collections.Generic;
using System.IO;

/// <summary>
/// The events of a replay in time order. On file each event is its type byte and its time as a
/// float; the count comes from the replay header.
/// </summary>
public class ReplayEventList
{
	private readonly List<ReplayEvent> events;
	private readonly int count;

	public ReplayEventList(int count)
	{
		this.count = count;
		events = new List<ReplayEvent>(count);
	}

	public int Count
	{
		get { return events.Count; }
	}

	public void Add(ReplayEvent ev)
	{
		events.Add(ev);
	}

	public void Clear()
	{
		events.Clear();
	}

	public void ReadFromFile(BinaryReader reader)
	{
		events.Clear();
		for (int i = 0; i < count; i++)
		{
			ReplayEventType type = (ReplayEventType)reader.ReadByte();
			events.Add(new ReplayEvent(type, reader.ReadSingle()));
		}
	}

	public void SaveToFile(BinaryWriter writer)
	{
		for (int i = 0; i < events.Count; i++)
		{
			writer.Write((byte)events[i].type);
			writer.Write(events[i].time);
		}
	}

	public ReplayEventListEnum GetEnumerator()
	{
		return new ReplayEventListEnum(events);
	}
}

/// <summary>
/// Walks a ReplayEventList from its first event; Current is valid after MoveNext returns true.
/// </summary>
public class ReplayEventListEnum
{
	private readonly List<ReplayEvent> events;
	private int index = -1;

	public ReplayEventListEnum(List<ReplayEvent> events)
	{
		this.events = events;
	}

	public bool MoveNext()
	{
		return ++index < events.Count;
	}

	public ReplayEvent Current
	{
		get { return events[index]; }
	}
}
