// Stands in for the host game's inventory and item data (global namespace): Player (the game's
// inventory owner, not Photon's), ItemSlot, BackpackSlot, InventorySyncData, ItemDatabase,
// ItemInstanceData, ItemInstanceDataHandler, DataEntryKey and the data entries (BackpackData,
// BoolItemData, OptionableIntItemData). Written from the callers in src/Runtime only.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;

/// <summary>Keys of item data entries. 3 is the flare's lit flag (read as (DataEntryKey)3).</summary>
public enum DataEntryKey : byte
{
    None = 0,
    Backpack = 1,
    Fuel = 2,
    Lit = 3,
    ItemUses = 4,
}

/// <summary>The base of one item data entry.</summary>
public abstract class DataEntryValue
{
}

public class BackpackData : DataEntryValue
{
    public const int SlotCount = 4;
    public ItemSlot[] itemSlots;

    public BackpackData()
    {
        itemSlots = new ItemSlot[SlotCount];
        for (byte i = 0; i < SlotCount; i++) itemSlots[i] = new ItemSlot(i);
    }
}

public class BoolItemData : DataEntryValue
{
    public bool Value;
}

public class OptionableIntItemData : DataEntryValue
{
    public bool HasData;
    public int Value;
}

/// <summary>The data one item instance carries, keyed by its guid.</summary>
public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        if (data.TryGetValue(key, out DataEntryValue entry) && entry is T typed) { value = typed; return true; }
        value = null;
        return false;
    }

    public T GetOrAdd<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        if (TryGetDataEntry(key, out T value)) return value;
        value = new T();
        data[key] = value;
        return value;
    }
}

/// <summary>All item instance data by guid.</summary>
public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> instances = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData data)
    {
        if (data != null) instances[data.guid] = data;
    }

    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData data) => instances.TryGetValue(guid, out data);

    /// <summary>Stand-in only: forgets everything (test reset).</summary>
    public static void Clear() => instances.Clear();
}

/// <summary>Every item prefab by its itemID.</summary>
public class ItemDatabase
{
    private static readonly Dictionary<ushort, Item> items = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item) => items.TryGetValue(itemID, out item) && item != null;

    /// <summary>Stand-in only: puts the prefab under its own itemID.</summary>
    public static void Add(Item item)
    {
        if (item != null) items[item.itemID] = item;
    }

    /// <summary>Stand-in only: the lowest id above every id in use (0 is never given).</summary>
    public static ushort NextFreeID()
    {
        int next = 1;
        foreach (ushort id in items.Keys) if (id >= next) next = id + 1;
        if (next >= ushort.MaxValue) throw new InvalidOperationException("No free item id");
        return (ushort)next;
    }

    public static IEnumerable<Item> All => items.Values;

    /// <summary>Stand-in only: forgets everything (test reset).</summary>
    public static void Clear() => items.Clear();
}

/// <summary>One inventory slot: the item prefab and the instance data.</summary>
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) { itemSlotID = slotID; }

    public bool IsEmpty() => prefab == null;

    public void SetItem(Item item, ItemInstanceData data)
    {
        prefab = item;
        this.data = data;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }
}

/// <summary>The slot a worn backpack sits in; its contents are in the backpack's BackpackData.</summary>
public class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte slotID) : base(slotID) { }
}

/// <summary>
/// A player's whole inventory as sent over the network: each slot's item id (ushort.MaxValue
/// when empty) and instance guid.
/// </summary>
public struct InventorySyncData : IBinarySerializable
{
    public ItemSlot[] slots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempSlot;

    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempSlot)
    {
        this.slots = slots;
        this.backpackSlot = backpackSlot;
        this.tempSlot = tempSlot;
    }

    public void Serialize(BinarySerializer serializer)
    {
        ItemSlot[] all = slots ?? new ItemSlot[0];
        serializer.WriteByte((byte)all.Length);
        foreach (ItemSlot slot in all) Write(serializer, slot);
        Write(serializer, backpackSlot);
        Write(serializer, tempSlot);
    }

    public void Deserialize(BinaryDeserializer deserializer)
    {
        int count = deserializer.ReadByte();
        slots = new ItemSlot[count];
        for (byte i = 0; i < count; i++) slots[i] = Read(deserializer, new ItemSlot(i));
        backpackSlot = (BackpackSlot)Read(deserializer, new BackpackSlot(Player.BackpackSlotID));
        tempSlot = Read(deserializer, new ItemSlot(Player.TempSlotID));
    }

    private static void Write(BinarySerializer serializer, ItemSlot slot)
    {
        bool empty = slot == null || slot.IsEmpty();
        serializer.WriteUshort(empty ? ushort.MaxValue : slot.prefab.itemID);
        serializer.WriteGuid(empty || slot.data == null ? Guid.Empty : slot.data.guid);
    }

    private static ItemSlot Read(BinaryDeserializer deserializer, ItemSlot slot)
    {
        ushort id = deserializer.ReadUshort();
        Guid guid = deserializer.ReadGuid();
        if (id == ushort.MaxValue || !ItemDatabase.TryGetItem(id, out Item prefab)) return slot;
        if (!ItemInstanceDataHandler.TryGetInstanceData(guid, out ItemInstanceData data))
        {
            data = new ItemInstanceData(guid);
            ItemInstanceDataHandler.AddInstanceData(data);
        }
        slot.SetItem(prefab, data);
        return slot;
    }
}

/// <summary>The game's per-player inventory owner (global namespace; Photon's is Photon.Realtime.Player).</summary>
public class Player : MonoBehaviourPunCallbacks
{
    public const int HotbarSize = 3;
    public const byte BackpackSlotID = 3;
    public const byte TempSlotID = 250;

    public ItemSlot[] itemSlots;
    public ItemSlot tempFullSlot;
    public BackpackSlot backpackSlot;

    protected virtual void Awake() { EnsureSlots(); }

    /// <summary>Stand-in only: creates the slots if they are missing.</summary>
    public void EnsureSlots()
    {
        if (itemSlots == null)
        {
            itemSlots = new ItemSlot[HotbarSize];
            for (byte i = 0; i < HotbarSize; i++) itemSlots[i] = new ItemSlot(i);
        }
        if (tempFullSlot == null) tempFullSlot = new ItemSlot(TempSlotID);
        if (backpackSlot == null) backpackSlot = new BackpackSlot(BackpackSlotID);
    }

    /// <summary>Hotbar slots by index, 3 is the backpack slot, 250 the temporary slot.</summary>
    public ItemSlot GetItemSlot(byte slotID)
    {
        EnsureSlots();
        if (slotID == TempSlotID) return tempFullSlot;
        if (slotID == BackpackSlotID) return backpackSlot;
        return slotID < itemSlots.Length ? itemSlots[slotID] : null;
    }

    public BackpackSlot GetBackpackSlot()
    {
        EnsureSlots();
        return backpackSlot;
    }

    /// <summary>Stand-in only: empties every slot (hotbar, temporary, backpack contents) holding that guid.</summary>
    public void EmptySlotHolding(Guid guid)
    {
        EnsureSlots();
        List<ItemSlot> all = new List<ItemSlot>(itemSlots) { tempFullSlot, backpackSlot };
        if (!backpackSlot.IsEmpty() && backpackSlot.data != null && backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData pack))
            all.AddRange(pack.itemSlots);
        foreach (ItemSlot slot in all)
            if (slot != null && !slot.IsEmpty() && slot.data != null && slot.data.guid == guid) slot.EmptyOut();
    }

    /// <summary>Replaces this inventory with the one in the bytes (written by InventorySyncData).</summary>
    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        InventorySyncData sync = IBinarySerializable.FromManagedArray<InventorySyncData>(data);
        itemSlots = sync.slots;
        backpackSlot = sync.backpackSlot;
        tempFullSlot = sync.tempSlot;
    }
}
