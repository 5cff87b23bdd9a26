using System;
using Newtonsoft.Json; // Install NuGet package Newtonsoft.Json to use this method of JSON deserialization
using YamlDotNet.Serialization; // Install NuGet package YamlDotNet to use this method of YAML deserialization
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Management;

namespace MxCellMgmtLib 
{
  public partial class MxDeviceProfile
  {

    // ===============================  GPIO lib  ===============================

    // read GPIO Tools
    private static GPIO ReadGpioConfig(dynamic json_device, string method)
    {
      GPIO dev_gpio = new GPIO();
      try 
      {
        // The two method checks are independent ifs, so an unrecognized method returns a GPIO with
        // neither line type set and active left at its default.
        if (method== "cp2112_tca9535") 
        {
          dev_gpio.cp2112_tca9535 = ReadCp2112Tca9535Config(json_device);
          // A missing ACTIVE key yields -1, marking no active level configured.
          if (json_device["ACTIVE"] != null)  
            dev_gpio.active = json_device["ACTIVE"];
          else
            dev_gpio.active = -1;
        }
        if (method == "sio_gpio") 
        {
          dev_gpio.sio_gpio = ReadSioGpioConfig(json_device);
          if (json_device["ACTIVE"] != null)  
            dev_gpio.active = json_device["ACTIVE"];
          else
            dev_gpio.active = -1;
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(String.Format($"Read GPIO config ex:"));
        Console.WriteLine(String.Format($"{ex.Message}"));
      }
      return dev_gpio;
    }

    // ============================== CP2112 GPIO =============================

    private static CP2112_TCA9535_GPIO ReadCp2112Tca9535Config(dynamic json_device)
    {
      CP2112_TCA9535_GPIO cp2112 = new CP2112_TCA9535_GPIO();
      try 
      {
        // cp2112Index: index of the cp2112 in getAccessUsbCp2112.
        cp2112.cp2112Index = json_device["CP2112_INDEX"];
        // address in hex of Tca9535 chip.
        cp2112.address = json_device["ADDRESS"];
        // port [0,1] inside the Tca9535 chip. Each port has 8 bits.
        cp2112.port = json_device["PORT"];
        // bit [0-7] inside the port to control.
        cp2112.bit = json_device["BIT"];
        // RW pin/bit direction: 0 control out direction and 1 control in direction for the pin.
        cp2112.RW = json_device["READWRITE"];

      }
      catch (Exception ex) 
      {
        Console.WriteLine($"Read cp2112_tca9535_gpio ex:");
        Console.WriteLine($"{ex.Message}");
      }
      return cp2112;

    }

  }

}
