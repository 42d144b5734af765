// The example host: does Crestron Home's part. It creates the driver through EntryPoint, prints every
// property change, every device added or removed and the driver's log lines, and runs the lines typed
// on its standard input:
//   apply _Host_=127.0.0.1 _Port_=8765 EldenixUserId=... EldenixListenId=...   (apply alone lists the items)
//   get <controllerId> [propertyId]
//   <controllerId> <commandId> [args...]
//   quit
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

// The program's own folder is the driver's data directory, and its log lines go straight to the
// console. Every later call goes through this one controller.
var driver = new EntryPoint().CreateDriverControllerInstance(
    new DriverControllerCreationArgs { DriverDataDirectoryPath = AppContext.BaseDirectory, Log = Console.WriteLine });
// Both handlers are attached before any input is read, so changes that the first apply sets off
// are printed too.
driver.PropertyChanged += (controller, property, value) => Console.WriteLine(controller + " " + property + " = " + Text(value));
driver.DeviceChanged += (controller, added) => Console.WriteLine((added ? "added " : "removed ") + controller);

string line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries lets words be separated by several spaces. A blank line gives no words
    // and is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    // Any exception, such as one for an unknown controller id, is printed as an error line and the
    // loop goes on reading.
    try
    {
        // get takes exactly one or two words after it. Any other line of two or more words is run
        // as a command, and each word from the third on goes through Value.
        if (words[0] == "apply") Apply(words.Skip(1).ToArray());
        else if (words[0] == "get" && words.Length == 3) Console.WriteLine(words[2] + " = " + Text(driver.GetProperty(words[1], words[2])));
        else if (words[0] == "get" && words.Length == 2)
            foreach (var p in driver.GetProperties(words[1])) Console.WriteLine(p.Key + " = " + Text(p.Value));
        else if (words.Length >= 2)
            Console.WriteLine("-> " + Text(driver.RunCommand(words[0], words[1], words.Skip(2).Select(Value).ToList())));
        else Console.WriteLine("usage: apply k=v... | get <controllerId> [propertyId] | <controllerId> <commandId> [args...] | quit");
    }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
}
// This is reached on quit or when standard input ends, so the driver is disposed either way.
driver.Dispose();

// With no items, lists the root configuration's items. Otherwise every item goes into one set that
// is applied at once, and a key given twice keeps its last value.
void Apply(string[] items)
{
    var config = driver.GetConfigurationController("$root");
    if (items.Length == 0)
    {
        foreach (var item in config.Items) Console.WriteLine(item.Id + ": " + item.Label + " (" + item.Type + ", " + item.Default + ")");
        return;
    }
    var values = new Dictionary<string, DriverEntityValue?>();
    foreach (var item in items)
    {
        var i = item.IndexOf('=');
        // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c". A word without
        // '=' gets the empty string as its value.
        values[i < 0 ? item : item.Substring(0, i)] = Value(i < 0 ? "" : item.Substring(i + 1));
    }
    // A null result means the whole set was accepted. Otherwise each item error is printed with
    // its item id.
    var errors = config.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, values);
    if (errors == null) Console.WriteLine("accepted");
    else foreach (var e in errors.ItemErrors) Console.WriteLine("error " + e.Key + ": " + e.Value);
}

static DriverEntityValue? Value(string word)
{
    // A whole number with an optional sign, such as "8765" or "-3", becomes a number. Anything
    // else, including "1.5" or the empty string, stays text.
    return long.TryParse(word, out var number) ? new DriverEntityValue(number) : new DriverEntityValue(word);
}

static string Text(DriverEntityValue? value) { return value.HasValue ? value.Value.ToString() : "null"; }
