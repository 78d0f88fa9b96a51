// The boxes of the folder page's menu: each link shows its box and hides the others
function showBox(id)
{
    var boxes = ["divFormUpload", "divChangeView", "divEdit"];
    for (var i = 0; i < boxes.length; i++)
    {
        var box = document.getElementById(boxes[i]);
        box.style.display = (boxes[i] == id && box.style.display == "none") ? "block" : "none";
    }
}

function showFormUpload()
{
    showBox("divFormUpload");
}

function showChangeView()
{
    showBox("divChangeView");
}

function showEdit()
{
    showBox("divEdit");
}
