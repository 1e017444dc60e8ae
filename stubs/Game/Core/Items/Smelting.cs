// Stand-in for the game's furnace and cauldron (Assembly-CSharp): chests that turn an input into its processed item over time, burning fuel.
using UnityEngine;

/// <summary>
/// What the furnace and the cauldron share. Cells: 0 = input, 1 = fuel, 2 = output. On the host, an
/// input of the chest's process type with fuel in the fuel cell is processed one at a time; each takes
/// the input's processTime.
/// </summary>
public abstract class ProcessingChest : Chest
{
    public const int InputCell = 0;
    public const int FuelCell = 1;
    public const int OutputCell = 2;

    private bool processing;
    private float currentProcessTime;
    private float timeToProcess;

    /// <summary>Fuel left from the last unit burned, in seconds.</summary>
    private float fuelLeft;

    /// <summary>The kind of input this chest processes.</summary>
    protected abstract InventoryItem.ProcessType Processes { get; }

    public bool Processing
    {
        get { return processing; }
    }

    protected override void Awake()
    {
        chestSize = 3;
        base.Awake();
    }

    private void Update()
    {
        if (!LocalClient.serverOwner)
        {
            return;
        }
        InventoryItem input = cells[InputCell];
        InventoryItem output = cells[OutputCell];
        bool can = input != null && input.amount > 0 && input.processable && input.processType == Processes && input.processedItem != null
            && (output == null || (output.id == input.processedItem.id && output.amount < output.max));
        if (!can)
        {
            processing = false;
            currentProcessTime = 0f;
            return;
        }
        if (fuelLeft <= 0f && !BurnFuel())
        {
            processing = false;
            return;
        }
        if (!processing)
        {
            processing = true;
            currentProcessTime = 0f;
            timeToProcess = Mathf.Max(0.1f, input.processTime);
        }
        currentProcessTime += Time.deltaTime;
        fuelLeft -= Time.deltaTime;
        if (currentProcessTime >= timeToProcess)
        {
            processing = false;
            currentProcessTime = 0f;
            UpdateCell(InputCell, input.id, input.amount - 1);
            int made = output != null ? output.amount + 1 : 1;
            UpdateCell(OutputCell, input.processedItem.id, made);
        }
    }

    private bool BurnFuel()
    {
        InventoryItem fuel = cells[FuelCell];
        if (fuel == null || fuel.amount <= 0 || fuel.fuel <= 0f)
        {
            return false;
        }
        fuelLeft += fuel.fuel;
        UpdateCell(FuelCell, fuel.id, fuel.amount - 1);
        return true;
    }
}

/// <summary>The furnace: smelts ore.</summary>
public partial class FurnaceSync : ProcessingChest
{
    protected override InventoryItem.ProcessType Processes
    {
        get { return InventoryItem.ProcessType.Smelting; }
    }
}

/// <summary>The cooking pot: a furnace for food.</summary>
public partial class CauldronSync : ProcessingChest
{
    protected override InventoryItem.ProcessType Processes
    {
        get { return InventoryItem.ProcessType.Cooking; }
    }
}
