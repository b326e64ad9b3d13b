/*
 * Reads each .json file in a fixed folder under the BepInEx config path into a flat key-to-string
 * map and stores it in BrivovelTranslator.translations under the file name without extension.
 * loadJson loads first and then records the folder in defaultPath. jsonFilePath creates the folder
 * when it is missing, so a first run finds no files.
 */
namespace Brivovel.DualMastery;

using LitJson;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using BepInEx;

public class JsonLoader
{
    /// <summary>
    /// Stays empty until loadJson, justDefaultPath or createDefaultPath sets it; the loading code
    /// never reads it.
    /// </summary>
    public string defaultPath = string.Empty;

    public void loadJson()
    {
        LoadTranslations();
        justDefaultPath();
    }

    /// <summary>
    /// Only records the folder path, without checking or creating the folder.
    /// </summary>
    public void justDefaultPath()
    {
        string configPath = BepInEx.Paths.ConfigPath; 
        string specificFolderPath = Path.Combine(configPath, "QuaroZa-translation/");
        defaultPath = specificFolderPath;
    }

    public void createDefaultPath()
    {
        string configPath = BepInEx.Paths.ConfigPath; 
        string specificFolderPath = Path.Combine(configPath, "QuaroZa-translation/");
        if (!Directory.Exists(specificFolderPath))
        {
            CreateFolder(specificFolderPath);
        }
        else
        {
            Debug.Log("QuaroZa: " + "Folder already exists: " + specificFolderPath);
        }
        
        defaultPath = specificFolderPath;
    }

    /// <summary>
    /// folderName only labels the log line; extension is a search pattern such as "*.json", matched
    /// in the top folder only.
    /// </summary>
    private string[] jsonFilePath(string folderName, string extension)
    {
        string configPath = BepInEx.Paths.ConfigPath; 
        string specificFolderPath = Path.Combine(configPath, "QuaroZa-translation/");

        if (!Directory.Exists(specificFolderPath))
        {
            CreateFolder(specificFolderPath);
        }
        else
        {
            Debug.Log("QuaroZa: " + "Folder already exists: " + specificFolderPath);
        }


        string[] filePaths = Directory.GetFiles(specificFolderPath, extension);
        Debug.Log("QuaroZa:" + folderName + " Json Files Found: " + filePaths.Length);
        

        return filePaths;
    }

    /// <summary>
    /// Logs a failure instead of throwing it.
    /// </summary>
    private static void CreateFolder(string path)
    {
        
        try
        {
            Directory.CreateDirectory(path);
            Debug.Log("QuaroZa: " + "Folder created successfully.");
        }
        catch (System.Exception ex)
        {
            Debug.Log("QuaroZa: " + "Error creating folder: " + ex.Message);
        }
    }

    private void LoadTranslations()
    {
        int loadedCount = 0;
        foreach (string filePath in jsonFilePath("Translation", "*.json"))
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            Dictionary<string, string> translationDictionary;
            try
            {
                string json = File.ReadAllText(filePath);

                JsonData jsonData = JsonMapper.ToObject(json);
                translationDictionary = new Dictionary<string, string>();
                foreach (string key in jsonData.Keys)
                {
                    // Each top-level value goes through JsonData.ToString, so numbers and other
                    // non-string values are stored as text.
                    translationDictionary[key] = jsonData[key].ToString();
                }
            }
            catch (System.Exception ex)
            {
                // A file that is not a JSON object is skipped, and the other files still load.
                Debug.Log("QuaroZa: " + "Error reading file: " + ex.Message);
                translationDictionary = null;
            }
            if (translationDictionary != null)
            {
                // Keys are file names compared case-sensitively, so English.json serves the
                // language "English"; Add throws if that name is already a key.
                BrivovelTranslator.translations.Add(fileName, translationDictionary);
                Debug.Log("QuaroZa: " + "Json Files Language: " + fileName);
                loadedCount++;
            }
            else
            {
                Debug.LogError("QuaroZa: " + "Loading FAILED file: " + filePath);
            }
        }

        Debug.Log("QuaroZa: " + "Translation JsonFiles Loaded: " + loadedCount);
    }
}
